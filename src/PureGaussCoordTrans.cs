namespace City.Common.Bms
{
    /// <summary>
    /// Gauss projection of WGS84 about a central meridian in degrees. Map x is the easting and map
    /// y the northing, each less its configured offset.
    /// </summary>
    public class PureGaussCoordTrans : TileCoordTrans
    {
        protected readonly Project _project;
        private readonly double _middleLine;
        private readonly double _xOffset;
        private readonly double _yOffset;

        public PureGaussCoordTrans(TileMeta tileMeta, double middleLine, double xOffset, double yOffset)
            : this(tileMeta, EllipseType.WGS84, middleLine, xOffset, yOffset)
        {
        }

        protected PureGaussCoordTrans(TileMeta tileMeta, EllipseType ellipse, double middleLine, double xOffset, double yOffset)
            : base(tileMeta)
        {
            _project = new Project(middleLine, ellipse);
            _middleLine = middleLine;
            _xOffset = xOffset;
            _yOffset = yOffset;
        }

        public override double MiddleLine
        {
            get { return _middleLine; }
        }

        public override void WgsToGauss(double lon, double lat, out double gx, out double gy)
        {
            double northing, easting;
            _project.ToGauss(lat, lon, out northing, out easting);
            ToLocal(ref easting, ref northing);
            gx = easting - _xOffset;
            gy = northing - _yOffset;
        }

        public override void GaussToWgs(double gx, double gy, out double lon, out double lat)
        {
            double easting = gx + _xOffset, northing = gy + _yOffset;
            FromLocal(ref easting, ref northing);
            _project.FromGauss(northing, easting, out lat, out lon);
        }

        /// <summary>
        /// Takes a Gauss easting/northing into the coordinates that the offsets apply to.
        /// </summary>
        protected virtual void ToLocal(ref double easting, ref double northing)
        {
        }

        protected virtual void FromLocal(ref double easting, ref double northing)
        {
        }
    }
}
