/*
 * Projects with Gauss–Krüger (transverse Mercator) series about a given central meridian and
 * ellipsoid. ToGauss turns latitude and longitude in degrees into northing x and easting y in
 * metres, and FromGauss reverses it. Both convert degrees with the class PI and call a private
 * series routine that reads a and f. Scale on the central meridian is 1, and easting carries a
 * fixed 500000 with no zone prefix.
 */
using System;

namespace City.Common.Bms
{
    // 投影
    public class Project
    {
        /// <summary>
        /// Used only by ToGauss and FromGauss. The private routines convert the central meridian
        /// with the literal 0.0174532925199433 instead.
        /// </summary>
        private static double PI = 3.1415926535897;

        protected double _middleLine;
        protected EllipsoidParameters _ep;
        public Project(double middleLine, EllipseType ellipseType)
        {
            this._middleLine = middleLine;
            _ep = new EllipsoidParameters(ellipseType);
        }

        //大地坐标到高斯投影平面坐标x,y
        public void ToGauss(double B, double L, out double x, out double y)
        {
            double b = B * PI / 180;                           //纬度
            double l = L * PI / 180;                           //经度

            _gaussProject(b, l, out x, out y);
        }

        //高斯投影平面坐标x,y到大地坐标
        public void FromGauss(double x, double y, out double B, out double L)
        {
            // 计算
            double b, l;
            _gaussReverse(x, y, out b, out l);

            B = b * 180 / PI;
            L = l * 180 / PI;
        }

        //大地坐标换算成高斯坐标
        //L--经度，B--纬度，x,y 横纵坐标x,y，a--长轴，f--扁率
        //L0--过中央子午线的经度 ,
        private void _gaussProject(double B, double L, out double x, out double y)
        {
            double a, f, l0, dlat, dlon, f2, e2, mcs, n, c1, c2, c3, xcs, ycs;           //临时变量
            double tempss = 0.0174532925199433;

            // 长半轴a，扁率f
            a = _ep.a;
            f = _ep.f;

            l0 = _middleLine * tempss;    //中央子午线经度

            dlon = L;
            dlat = B;

            // f2 is the first eccentricity squared, 2f − f², and e2 here is the second, f2 / (1 −
            // f2). This is the reverse of EllipsoidParameters, where e2 is the first.
            f2 = 2 * f - f * f;
            e2 = f2 / (1 - f2);
            n = a / System.Math.Sqrt(1 - f2 * System.Math.Sin(dlat) * System.Math.Sin(dlat));

            c1 = System.Math.Tan(dlat);
            c1 *= c1;
            c2 = e2 * System.Math.Cos(dlat) * System.Math.Cos(dlat);
            // c3 is the longitude difference from the central meridian times cos B. The series
            // below are powers of it, so accuracy falls as c3 grows.
            c3 = (dlon - l0) * System.Math.Cos(dlat);

            // mcs is the meridian arc length from the equator to latitude B, a series in sin 2B,
            // sin 4B and sin 6B. At B = 0 it is 0.
            mcs = a * ((1 - f2 / 4 - 3 * f2 * f2 / 64 - 5 * f2 * f2 * f2 / 256) * dlat - (3 * f2 / 8 + 3 * f2 * f2 / 32 + 45 * f2 * f2 * f2 / 1024) * System.Math.Sin(2 * dlat) + (15 * f2 * f2 / 256 + 45 * f2 * f2 * f2 / 1024) * System.Math.Sin(4 * dlat) - 35 * f2 * f2 * f2 / 3072 * System.Math.Sin(6 * dlat));
            ycs = n * (c3 + (1 - c1 + c2) * c3 * c3 * c3 / 6 + (5 - 18 * c1 + c1 * c1 + 72 * c2 - 58 * e2) * c3 * c3 * c3 * c3 * c3 / 120);
            xcs = mcs + n * System.Math.Tan(dlat) * (c3 * c3 / 2 + (5 - c1 + 9 * c2 + 4 * c2 * c2) * c3 * c3 * c3 * c3 / 24 + (61 - 58 * c1 + c1 * c1 + 600 * c2 - 330 * e2) * c3 * c3 * c3 * c3 * c3 * c3 / 720);
            // The false easting keeps y positive, and _gaussReverse subtracts the same 500000.
            ycs = ycs + 500000;

            y = ycs;
            x = xcs;
        }

        //高斯平面坐标反算椭球大地坐标
        private void _gaussReverse(double x, double y, out double B, out double L)
        {
            double a, f, c1, c2, c3, c4, l0, f2, e2, n, fi, n1, mf, m11, k = 500000, x0 = 0, yx, ylon, dlat2, dlon2, resa, resb;
            double know = 0.0174532925199433;

            l0 = _middleLine * know;    //中央子午线经度

            a = _ep.a;
            f = _ep.f;

            // This undoes the false easting. Since x0 = 0, northing is read as arc length from the
            // equator.
            yx = y - k;
            ylon = x - x0;

            f2 = 2 * f - f * f;
            e2 = f2 / (1 - f2);
            m11 = (1 - System.Math.Sqrt(1 - f2)) / (1 + System.Math.Sqrt(1 - f2));

            fi = ylon;
            // mf inverts the leading arc-length term. n1 is the footpoint latitude refined from it
            // with the m11 series, and c3 is the meridian radius of curvature there.
            mf = fi / (a * (1 - f2 / 4 - 3 * f2 * f2 / 64 - 5 * f2 * f2 * f2 / 256));
            n1 = mf + (3 * m11 / 2 - 27 * m11 * m11 * m11 / 32) * System.Math.Sin(2 * mf) + (21 * m11 * m11 / 16 - 55 * m11 * m11 * m11 * m11 / 32) * System.Math.Sin(4 * mf) + 151 * m11 * m11 * m11 / 96 * System.Math.Sin(6 * mf) + 1097 * m11 * m11 * m11 * m11 / 512 * System.Math.Sin(8 * mf);
            c1 = e2 * System.Math.Cos(n1) * System.Math.Cos(n1);
            c2 = System.Math.Tan(n1) * System.Math.Tan(n1);
            n = a / System.Math.Sqrt(1 - f2 * System.Math.Sin(n1) * System.Math.Sin(n1));
            c3 = a * (1 - f2) / System.Math.Sqrt((1 - f2 * System.Math.Sin(n1) * System.Math.Sin(n1)) * (1 - f2 * System.Math.Sin(n1) * System.Math.Sin(n1)) * (1 - f2 * System.Math.Sin(n1) * System.Math.Sin(n1)));
            c4 = yx / n;

            dlon2 = l0 + (c4 - (1 + 2 * c2 + c1) * c4 * c4 * c4 / 6 + (5 - 2 * c1 + 28 * c2 - 3 * c1 * c1 + 8 * e2 + 24 * c2 * c2) * c4 * c4 * c4 * c4 * c4 / 120) / System.Math.Cos(n1);

            dlat2 = n1 - n * System.Math.Tan(n1) / c3 * (c4 * c4 / 2 - (5 + 3 * c2 + 10 * c1 - 4 * c1 * c1 - 9 * e2) * c4 * c4 * c4 * c4 / 24 + (61 + 90 * c2 + 298 * c1 + 45 * c2 * c2 - 252 * e2 - 3 * c1 * c1) * c4 * c4 * c4 * c4 * c4 * c4 / 720);

            resa = dlon2;
            resb = dlat2;

            B = resb;
            L = resa;
        }

        // 计算某一纬度以上的子午线弧长
        private double _meridianArcLen(double B, int N)
        {
            // 序列计算实质上是把子午线的弧长表示成赤道象限角的级数形式
            // 存储计算系数的数组
            double[] Xn = new double[N];

            // 计算子午椭圆偏心率平方
            double e2 = _ep.f * (2 - _ep.f);

            // a(1 - e2)
            double ef2 = _ep.a * (1 - e2);

            double temp = 1.0;		//用于累计系数连乘结果
            // Xn[k] ends as the sum of temp over m = k+1..N, where temp after pass m is the
            // product of (2j−1)(2j+1)/(4j²)·e2 for j = 1..m. With N = 1, temp = 0.75·e2 and Xn[0]
            // = 0.75·e2.
            for (int m = 1; m <= N; m++)
            {
                temp *= (2 * m - 1.0) * (2 * m + 1.0) / (4 * m * m) * e2;
                for (int k = 0; k < m; k++)
                {
                    Xn[k] += temp;
                }
            }

            double s1 = 1 + Xn[0];
            double s2 = -Xn[0];
            double s = 1.0;			//当前三角函数次数的系数值 

            for (int m = 1; m < N; m++)
            {
                s *= 2 * m / (2 * m + 1.0) * Math.Sin(B) * Math.Sin(B);
                s2 += -Xn[m] * s;
            }

            // With N = 1 this is a(1 − e2)·(B(1 + 0.75e2) − 0.375e2·sin 2B). N must be at least 1,
            // because Xn[0] is always read.
            return ef2 * (B * s1 + 0.5 * s2 * Math.Sin(2 * B));
        }
    }
}
