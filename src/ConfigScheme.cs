using System.Collections.Generic;

namespace City.Common.Bms
{
    /// <summary>
    /// The settings that a named scheme can replace. The fields are passed by ref to the Config
    /// readers, so they stay fields.
    /// </summary>
    public class ConfigScheme
    {
        public string ProxyUrl = "";
        public bool Rectification = false;
        public string RestoreBox = "";
        public string CustomUrl = "";
        public bool EnableProjection = false;
        public string MapUrl = "";
        public string SatelliteUrl = "";
        public string RoadNameUrl = "";
        public ProjectionScheme Projection = new ProjectionScheme();

        public class ProjectionScheme
        {
            /// <summary>
            /// A CoordType name.
            /// </summary>
            public string Type = CoordType.Original.ToString();
            public GeoCoordScheme GeoCoord = new GeoCoordScheme();
            public GaussCoordScheme GaussCoord = new GaussCoordScheme();
            public UserCoordScheme UserCoord = new UserCoordScheme();
        }

        public class GeoCoordScheme
        {
            public double XOffset;
            public double YOffset;
        }

        public class GaussCoordScheme
        {
            /// <summary>
            /// An EllipseType name.
            /// </summary>
            public string EllipseType = Bms.EllipseType.WGS84.ToString();
            /// <summary>
            /// The central meridian in degrees.
            /// </summary>
            public double MiddleLine;
            public double XOffset;
            public double YOffset;
            public string ReferencePoint = "";
        }

        public class UserCoordScheme
        {
            public string EllipseType = Bms.EllipseType.WGS84.ToString();
            public double MiddleLine;
            public double XOffset;
            public double YOffset;
            public List<PointPair> PointPairs = new List<PointPair>();
        }
    }
}
