namespace City.Common.Bms
{
    /// <summary>
    /// The system of trans_params.json, through Param74.CoorTrans: map x is the easting and map y
    /// the northing.
    /// </summary>
    public class Param74CoordTrans : TileCoordTrans
    {
        public Param74CoordTrans(TileMeta tileMeta)
            : base(tileMeta)
        {
        }

        public override double MiddleLine
        {
            get { return Param74.CoorTrans.TransParameter == null ? 0 : Param74.CoorTrans.TransParameter.middleLine; }
        }

        public override void WgsToGauss(double lon, double lat, out double gx, out double gy)
        {
            Param74.CoorTrans.Trans(lat, lon, out gy, out gx);
        }

        public override void GaussToWgs(double gx, double gy, out double lon, out double lat)
        {
            Param74.CoorTrans.RevTrans(gy, gx, out lat, out lon);
        }
    }
}
