/*
 * Converts between geodetic latitude and longitude in radians and Earth-centred Cartesian
 * coordinates on the ellipsoid chosen at construction, whose a and e2 both methods read. BL2xyz
 * places the point at zero height, and xyz2BL finds latitude by fixed-point iteration.
 */
using System;

namespace City.Common.Bms
{
    public class BLXYZTrans
    {
        private EllipsoidParameters _ep;
        public BLXYZTrans(EllipseType ellipseType)
        {
            _ep = new EllipsoidParameters(ellipseType);
        }

        /// <summary>
        /// X轴指向本初子午线与赤道相交的方向，Y轴指向东经90度与赤道相交的方向,Z轴指向地球北极
        /// </summary>
        /// <param name="B"></param>
        /// <param name="L"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        public void BL2xyz(double B, double L, out double x, out double y, out double z)
        {
            double N = 0.0;                              //卯酉圈曲率半径
            // N = a / sqrt(1 − e2·sin²B). At B = 0 it equals a, so B = L = 0 gives (a, 0, 0).
            N = _ep.a / Math.Sqrt(1 - _ep.e2 * Math.Sin(B) * Math.Sin(B));

            // 计算
            x = N * Math.Cos(B) * Math.Cos(L);
            y = N * Math.Cos(B) * Math.Sin(L);
            z = (N * (1 - _ep.e2)) * Math.Sin(B);
        }

        /// <summary>
        /// X轴指向本初子午线与赤道相交的方向，Y轴指向东经90度与赤道相交的方向,Z轴指向地球北极
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <param name="B"></param>
        /// <param name="L"></param>
        public void xyz2BL(double x, double y, double z, out double B, out double L)
        {
            B = 0.0;

            // 已知xy计算L
            L = Math.Atan2(y, x);

            // 假设一个B值
            double NewB = 0.0;      //上一次计算的B值
            double N = 0.0;         //卯酉圈曲率半径
            // Starts from B = 0 and recomputes B = atan2(z + N·e2·sinB, √(x²+y²)) until two passes
            // differ by at most 1e-9 radians. At the origin atan2(0, 0) is 0, so the loop stops
            // after one pass.
            do
            {
                NewB = B;
                N = _ep.a / Math.Sqrt(1 - _ep.e2 * Math.Sin(NewB) * Math.Sin(NewB));
                B = Math.Atan2((z + N * _ep.e2 * Math.Sin(NewB)), Math.Sqrt(x * x + y * y));
            } while (Math.Abs(B - NewB) > 0.000000001);
        }
    }
}
