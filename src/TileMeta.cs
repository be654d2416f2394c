using System;
using System.Globalization;
using System.Net;
using GISRENDERLib;

namespace City.Common.Bms
{
    /// <summary>
    /// Describes a web-map tile service: its projection, levels, tile grid, URL templates and the
    /// datum shift of its coordinates. URL templates hold {x} (column), {y} (row), {z} (level) and
    /// {scale}.
    /// </summary>
    public abstract class TileMeta
    {
        public const double LongitudeMin = -180;
        public const double LongitudeMax = 180;
        public const double LatitudeMin = -85.05112877980659;
        public const double LatitudeMax = 85.05112877980659;
        public const double MercatorXMin = -20037508.342789244;
        public const double MercatorXMax = 20037508.342789244;

        /// <summary>
        /// When set, WGS84 longitude/latitude is shifted to the provider's datum before it is
        /// projected, and back after it is unprojected.
        /// </summary>
        public bool EnableRectification;

        public abstract double[] Resolutions { get; }
        public abstract double XOrigin { get; }
        public abstract double YOrigin { get; }
        /// <summary>
        /// True when rows grow upward from the origin, false when they grow downward.
        /// </summary>
        public abstract bool YReverse { get; }

        public int LodCount { get { return Resolutions.Length; } }
        public int TileSize { get { return 256; } }

        public static TileMeta CreateMeta(TileType tileType)
        {
            switch (tileType)
            {
                case TileType.GoogleVector:
                case TileType.GoogleSatellite:
                case TileType.GoogleRoadName:
                    return new GoogleMeta();
                case TileType.BaiduVector:
                case TileType.BaiduSatellite:
                case TileType.BaiduRoadName:
                    return new BaiduMeta();
                default:
                    throw new ArgumentException("不支持的瓦片类型: " + tileType);
            }
        }

        /// <summary>
        /// The level whose resolution is nearest, by ratio, to the given map units per pixel.
        /// </summary>
        public int MatchLevel(double resolution)
        {
            int level = 0;
            for (int i = 1; i < Resolutions.Length; i++)
            {
                if (Math.Abs(Math.Log(Resolutions[i] / resolution)) < Math.Abs(Math.Log(Resolutions[level] / resolution)))
                    level = i;
            }
            return level;
        }

        public Envelope GetTileRect(int level, int row, int col)
        {
            double size = Resolutions[level] * TileSize;
            Envelope rect = new Envelope();
            rect.XMin = XOrigin + col * size;
            rect.XMax = rect.XMin + size;
            if (YReverse)
            {
                rect.YMin = YOrigin + row * size;
                rect.YMax = rect.YMin + size;
            }
            else
            {
                rect.YMax = YOrigin - row * size;
                rect.YMin = rect.YMax - size;
            }
            return rect;
        }

        /// <summary>
        /// Projected tile coordinates to WGS84 longitude/latitude in degrees.
        /// </summary>
        public void ToWgs(double x, double y, out double lon, out double lat)
        {
            Unproject(x, y, out lon, out lat);
            if (EnableRectification)
                DatumToWgs(lon, lat, out lon, out lat);
        }

        /// <summary>
        /// WGS84 longitude/latitude in degrees to projected tile coordinates.
        /// </summary>
        public void FromWgs(double lon, double lat, out double x, out double y)
        {
            if (EnableRectification)
                WgsToDatum(lon, lat, out lon, out lat);
            Project(lon, lat, out x, out y);
        }

        public abstract string GetBaseUrl(TileType tileType);

        public abstract double GetMaxHighResolution(TileType tileType);

        public string GenarateUrl(string urlTemplate, int level, int row, int col, double scale)
        {
            return urlTemplate.Replace("{x}", col.ToString()).Replace("{y}", row.ToString())
                .Replace("{z}", level.ToString()).Replace("{scale}", scale.ToString(CultureInfo.InvariantCulture));
        }

        public HttpWebRequest CreateHttpWebRequest(string url, string proxyUrl)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            if (!string.IsNullOrEmpty(proxyUrl))
                request.Proxy = new WebProxy(proxyUrl);
            return request;
        }

        protected abstract void Project(double lon, double lat, out double x, out double y);
        protected abstract void Unproject(double x, double y, out double lon, out double lat);
        protected abstract void WgsToDatum(double lon, double lat, out double dLon, out double dLat);
        protected abstract void DatumToWgs(double dLon, double dLat, out double lon, out double lat);

        /// <summary>
        /// WGS84 to GCJ-02, the datum of the Chinese map services; places outside China are not
        /// shifted.
        /// </summary>
        protected static void WgsToGcj(double lon, double lat, out double gLon, out double gLat)
        {
            gLon = lon;
            gLat = lat;
            if (lon < 72.004 || lon > 137.8347 || lat < 0.8293 || lat > 55.8271)
                return;
            const double a = 6378245.0, ee = 0.00669342162296594323;
            double x = lon - 105.0, y = lat - 35.0;
            double dLat = -100.0 + 2.0 * x + 3.0 * y + 0.2 * y * y + 0.1 * x * y + 0.2 * Math.Sqrt(Math.Abs(x))
                + (20.0 * Math.Sin(6.0 * x * Math.PI) + 20.0 * Math.Sin(2.0 * x * Math.PI)) * 2.0 / 3.0
                + (20.0 * Math.Sin(y * Math.PI) + 40.0 * Math.Sin(y / 3.0 * Math.PI)) * 2.0 / 3.0
                + (160.0 * Math.Sin(y / 12.0 * Math.PI) + 320 * Math.Sin(y * Math.PI / 30.0)) * 2.0 / 3.0;
            double dLon = 300.0 + x + 2.0 * y + 0.1 * x * x + 0.1 * x * y + 0.1 * Math.Sqrt(Math.Abs(x))
                + (20.0 * Math.Sin(6.0 * x * Math.PI) + 20.0 * Math.Sin(2.0 * x * Math.PI)) * 2.0 / 3.0
                + (20.0 * Math.Sin(x * Math.PI) + 40.0 * Math.Sin(x / 3.0 * Math.PI)) * 2.0 / 3.0
                + (150.0 * Math.Sin(x / 12.0 * Math.PI) + 300.0 * Math.Sin(x / 30.0 * Math.PI)) * 2.0 / 3.0;
            double radLat = lat / 180.0 * Math.PI;
            double magic = 1 - ee * Math.Sin(radLat) * Math.Sin(radLat);
            double sqrtMagic = Math.Sqrt(magic);
            gLat = lat + (dLat * 180.0) / ((a * (1 - ee)) / (magic * sqrtMagic) * Math.PI);
            gLon = lon + (dLon * 180.0) / (a / sqrtMagic * Math.Cos(radLat) * Math.PI);
        }

        /// <summary>
        /// GCJ-02 to WGS84, by iterating the forward shift.
        /// </summary>
        protected static void GcjToWgs(double gLon, double gLat, out double lon, out double lat)
        {
            lon = gLon;
            lat = gLat;
            for (int i = 0; i < 5; i++)
            {
                double tLon, tLat;
                WgsToGcj(lon, lat, out tLon, out tLat);
                lon -= tLon - gLon;
                lat -= tLat - gLat;
            }
        }
    }
}
