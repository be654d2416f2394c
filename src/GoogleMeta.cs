/*
 * Describes a square Web Mercator grid on a sphere. Its origin is the top-left corner, rows are
 * numbered downward, and there are 20 levels. Projection and its inverse are both closed-form.
 * Datum shifting is delegated in both directions to the base's GCJ-02 routines, which TileMeta
 * invokes only when EnableRectification is set.
 */
using System;
using System.Linq;

namespace City.Common.Bms
{
    /// <summary>
    /// Google tiles: spherical Web Mercator, rows growing downward from the top-left corner, and
    /// GCJ-02 coordinates.
    /// </summary>
    public class GoogleMeta : TileMeta
    {
        public static readonly string VectorUrl = "http://mt0.google.cn/vt/lyrs=m&hl=zh-CN&gl=cn&x={x}&y={y}&z={z}&scale={scale}";
        public static readonly string SatelliteUrl = "http://mt0.google.cn/vt/lyrs=s&hl=zh-CN&gl=cn&x={x}&y={y}&z={z}&scale={scale}";
        public static readonly string RoadNameUrl = "http://mt0.google.cn/vt/lyrs=h&hl=zh-CN&gl=cn&x={x}&y={y}&z={z}&scale={scale}";

        private const double Radius = 6378137.0;
        /// <summary>
        /// The world width of 40075016.69 units over 256 pixels gives about 156543.03 units per
        /// pixel at level 0, halving at each level.
        /// </summary>
        private static readonly double[] _resolutions =
            Enumerable.Range(0, 20).Select(level => (MercatorXMax - MercatorXMin) / 256 / Math.Pow(2, level)).ToArray();

        public override double[] Resolutions { get { return _resolutions; } }
        public override double XOrigin { get { return MercatorXMin; } }
        /// <summary>
        /// The extent is square, so the top edge reuses the X bound, 20037508.34, which is where
        /// LatitudeMax projects.
        /// </summary>
        public override double YOrigin { get { return MercatorXMax; } }
        /// <summary>
        /// With false, GetTileRect counts row r downward: YMax = YOrigin - r * 256 * resolution.
        /// </summary>
        public override bool YReverse { get { return false; } }

        public override string GetBaseUrl(TileType tileType)
        {
            switch (tileType)
            {
                case TileType.GoogleVector: return VectorUrl;
                case TileType.GoogleSatellite: return SatelliteUrl;
                case TileType.GoogleRoadName: return RoadNameUrl;
                default: return null;
            }
        }

        public override double GetMaxHighResolution(TileType tileType)
        {
            return 2;
        }

        protected override void Project(double lon, double lat, out double x, out double y)
        {
            x = Radius * lon * Math.PI / 180;
            // Latitude 0 gives y = 0, and LatitudeMax gives y of about MercatorXMax, closing the
            // square.
            y = Radius * Math.Log(Math.Tan(Math.PI / 4 + lat * Math.PI / 360));
        }

        protected override void Unproject(double x, double y, out double lon, out double lat)
        {
            lon = x / Radius * 180 / Math.PI;
            // This is the exact spherical inverse, so no iteration is needed, unlike the
            // ellipsoidal case.
            lat = (2 * Math.Atan(Math.Exp(y / Radius)) - Math.PI / 2) * 180 / Math.PI;
        }

        protected override void WgsToDatum(double lon, double lat, out double dLon, out double dLat)
        {
            WgsToGcj(lon, lat, out dLon, out dLat);
        }

        protected override void DatumToWgs(double dLon, double dLat, out double lon, out double lat)
        {
            GcjToWgs(dLon, dLat, out lon, out lat);
        }
    }
}
