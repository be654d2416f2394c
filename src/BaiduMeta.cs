/*
 * Describes one grid: origin at (0, 0), rows numbered northward, and 20 levels whose resolution
 * halves at each step. Forward projection is ellipsoidal Mercator in closed form, and the inverse
 * refines latitude by fixed-point iteration. The datum shift goes through the base's GCJ-02
 * conversion and then a polar rotate-and-offset step. TileMeta.ToWgs and FromWgs call these
 * overrides.
 */
using System;
using System.Linq;

namespace City.Common.Bms
{
    /// <summary>
    /// Baidu tiles: Mercator on the ellipsoid with the origin at longitude 0 on the equator, rows
    /// growing upward, a resolution of 2^(18 - level), and BD-09 coordinates.
    /// </summary>
    public class BaiduMeta : TileMeta
    {
        public static readonly string VectorUrl = "http://online0.map.bdimg.com/onlinelabel/?qt=tile&x={x}&y={y}&z={z}&styles=pl&scaler={scale}";
        public static readonly string SatelliteUrl = "http://shangetu0.map.bdimg.com/it/u=x={x};y={y};z={z};v=009;type=sate&fm=46";
        public static readonly string RoadNameUrl = "http://online0.map.bdimg.com/tile/?qt=tile&x={x}&y={y}&z={z}&styles=sl&scaler={scale}";

        private const double A = 6378137.0;
        private static readonly double E = Math.Sqrt(0.00669437999013);
        /// <summary>
        /// Level 0 gives 2^18 = 262144 map units per pixel, level 18 gives 1 and level 19 gives
        /// 0.5.
        /// </summary>
        private static readonly double[] _resolutions = Enumerable.Range(0, 20).Select(level => Math.Pow(2, 18 - level)).ToArray();

        public override double[] Resolutions { get { return _resolutions; } }
        public override double XOrigin { get { return 0; } }
        public override double YOrigin { get { return 0; } }
        /// <summary>
        /// With true, GetTileRect places row r at YMin = r * 256 * resolution above the equator;
        /// for example, row 2 at level 18 spans 512 to 768.
        /// </summary>
        public override bool YReverse { get { return true; } }

        public override string GetBaseUrl(TileType tileType)
        {
            switch (tileType)
            {
                case TileType.BaiduVector: return VectorUrl;
                case TileType.BaiduSatellite: return SatelliteUrl;
                case TileType.BaiduRoadName: return RoadNameUrl;
                // Types of the other provider get null.
                default: return null;
            }
        }

        /// <summary>
        /// The satellite images come at one scale only.
        /// </summary>
        public override double GetMaxHighResolution(TileType tileType)
        {
            return tileType == TileType.BaiduSatellite ? 1 : 2;
        }

        protected override void Project(double lon, double lat, out double x, out double y)
        {
            double phi = lat * Math.PI / 180, eSin = E * Math.Sin(phi);
            x = A * lon * Math.PI / 180;
            // Isometric latitude on the ellipsoid: latitude 0 gives y = 0, and longitude 180 gives
            // x = A * pi, about 20037508.34.
            y = A * Math.Log(Math.Tan(Math.PI / 4 + phi / 2) * Math.Pow((1 - eSin) / (1 + eSin), E / 2));
        }

        protected override void Unproject(double x, double y, out double lon, out double lat)
        {
            // The starting guess is the spherical inverse. Eight fixed passes then adjust phi for
            // the ellipsoid, with no convergence test.
            double t = Math.Exp(-y / A), phi = Math.PI / 2 - 2 * Math.Atan(t);
            for (int i = 0; i < 8; i++)
            {
                double eSin = E * Math.Sin(phi);
                phi = Math.PI / 2 - 2 * Math.Atan(t * Math.Pow((1 - eSin) / (1 + eSin), E / 2));
            }
            lon = x / A * 180 / Math.PI;
            lat = phi * 180 / Math.PI;
        }

        /// <summary>
        /// WGS84 to GCJ-02, then GCJ-02 to BD-09.
        /// </summary>
        protected override void WgsToDatum(double lon, double lat, out double dLon, out double dLat)
        {
            const double xPi = Math.PI * 3000.0 / 180.0;
            // lon and lat are overwritten with the GCJ-02 result before the polar step uses them.
            WgsToGcj(lon, lat, out lon, out lat);
            double z = Math.Sqrt(lon * lon + lat * lat) + 0.00002 * Math.Sin(lat * xPi);
            double theta = Math.Atan2(lat, lon) + 0.000003 * Math.Cos(lon * xPi);
            dLon = z * Math.Cos(theta) + 0.0065;
            dLat = z * Math.Sin(theta) + 0.006;
        }

        protected override void DatumToWgs(double dLon, double dLat, out double lon, out double lat)
        {
            const double xPi = Math.PI * 3000.0 / 180.0;
            // The offsets are removed first and the perturbation signs reversed, which mirrors
            // WgsToDatum; only then is the GCJ-02 step undone.
            double x = dLon - 0.0065, y = dLat - 0.006;
            double z = Math.Sqrt(x * x + y * y) - 0.00002 * Math.Sin(y * xPi);
            double theta = Math.Atan2(y, x) - 0.000003 * Math.Cos(x * xPi);
            GcjToWgs(z * Math.Cos(theta), z * Math.Sin(theta), out lon, out lat);
        }
    }
}
