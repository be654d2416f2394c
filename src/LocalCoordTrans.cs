using System;
using System.Collections.Generic;

namespace City.Common.Bms
{
    /// <summary>
    /// A user-defined local system: Gauss projection on the given ellipsoid, then a four-parameter
    /// transform fitted to the first and last point pairs (longitude/latitude to local x/y).
    /// </summary>
    public class LocalCoordTrans : PureGaussCoordTrans
    {
        private readonly FourParam _fourParam = new FourParam();

        public LocalCoordTrans(TileMeta tileMeta, List<PointPair> pointPairs, EllipseType ellipse, double xOffset, double yOffset, double middleLine)
            : base(tileMeta, ellipse, middleLine, xOffset, yOffset)
        {
            PointD gauss1, gauss2;
            PointD local1 = pointPairs[0].Pt2, local2 = pointPairs[pointPairs.Count - 1].Pt2;
            _project.ToGauss(pointPairs[0].Pt1.Y, pointPairs[0].Pt1.X, out gauss1.Y, out gauss1.X);
            _project.ToGauss(pointPairs[pointPairs.Count - 1].Pt1.Y, pointPairs[pointPairs.Count - 1].Pt1.X, out gauss2.Y, out gauss2.X);

            // Rotation from the Gauss line to the local line, in arc-seconds, and the ratio of
            // their lengths less one.
            _fourParam.angle = TileHelper.CalcAngle(gauss1, gauss2, local1, local2) * 180 / Math.PI * 3600;
            _fourParam.m = Math.Sqrt((local2.X - local1.X) * (local2.X - local1.X) + (local2.Y - local1.Y) * (local2.Y - local1.Y))
                / Math.Sqrt((gauss2.X - gauss1.X) * (gauss2.X - gauss1.X) + (gauss2.Y - gauss1.Y) * (gauss2.Y - gauss1.Y)) - 1;

            double x, y, z;
            ParamTransTool.ParamTrans(_fourParam, gauss1.X, gauss1.Y, 0, out x, out y, out z);
            _fourParam.x_off = local1.X - x;
            _fourParam.y_off = local1.Y - y;
        }

        protected override void ToLocal(ref double easting, ref double northing)
        {
            double z = 0;
            ParamTransTool.ParamTrans(_fourParam, ref easting, ref northing, ref z);
        }

        protected override void FromLocal(ref double easting, ref double northing)
        {
            double z;
            ParamTransTool.ParamTransReverse(_fourParam, easting, northing, 0, out easting, out northing, out z);
        }
    }
}
