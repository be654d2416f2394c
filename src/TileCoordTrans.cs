/*
 * Converts between projected tile coordinates and a plane system by going through WGS84
 * longitude/latitude. TileMeta handles the tile side, including its datum shift, and each subclass
 * supplies the WGS84-to-plane conversion and MiddleLine.
 */
namespace City.Common.Bms
{
    /// <summary>
    /// Base of the projected coordinate transforms: tile coordinates pass through the tile
    /// service's WGS84 longitude/latitude (degrees).
    /// </summary>
    public abstract class TileCoordTrans : CoordTrans
    {
        private readonly TileMeta _tileMeta;

        protected TileCoordTrans(TileMeta tileMeta)
        {
            _tileMeta = tileMeta;
        }

        public abstract double MiddleLine { get; }

        public abstract void WgsToGauss(double lon, double lat, out double gx, out double gy);

        public abstract void GaussToWgs(double gx, double gy, out double lon, out double lat);

        public void TileToGauss(double wx, double wy, out double gx, out double gy)
        {
            double lon, lat;
            // ToWgs removes the provider datum shift when EnableRectification is set, so the
            // subclass always receives WGS84.
            _tileMeta.ToWgs(wx, wy, out lon, out lat);
            WgsToGauss(lon, lat, out gx, out gy);
        }

        public void GaussToTile(double gx, double gy, out double wx, out double wy)
        {
            double lon, lat;
            // The steps run in the reverse order of TileToGauss.
            GaussToWgs(gx, gy, out lon, out lat);
            _tileMeta.FromWgs(lon, lat, out wx, out wy);
        }
    }
}
