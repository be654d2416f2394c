/*
 * Converts between geographic latitude/longitude in degrees and projected plane coordinates. Trans
 * runs a Gauss-Krüger forward projection on the ellipsoid chosen in the constructor, then applies
 * a four-parameter similarity transform: rotation, scale and translation. RevTrans undoes the four
 * parameters first and then inverts the projection. Both directions read the central meridian, the
 * ellipsoid choice and the four parameters from transParam. The constructor must run first because
 * it fills _ep80, which every projection step reads.
 */
using System;
using System.Windows.Forms;

namespace City.Common.Bms.Param74
{
    /// <summary>
    /// 四参数坐标转换类
    /// </summary>
    public class FourParamCoorTrans : CoorTransBase
    {
        private const double Pi = Math.PI;

        /// <summary>
        /// Holds whichever ellipsoid the constructor selects; GaussProject, MeridianArcLen and
        /// GaussProjectReverse read only this field.
        /// </summary>
        private EllipsoidParameters _ep80 = null;
        private EllipsoidParameters _ep84 = null;

        /// <summary>
        /// 四参数转换类
        /// </summary>
        /// <param name="param">转换参数</param>
        public FourParamCoorTrans(TransParameter param)
        {
            this.transParam = param;
            // Only the two ellipseType values tested here set _ep80. Any other value leaves it
            // null, and the first projection call would then fail when reading its fields.
            if (param.ellipseType == (int)EllipseType.CGCS2000)     //西安80
            {
                _ep80 = new EllipsoidParameters();			//初始化80系椭球参数
                _ep80.a = 6378140;
                _ep80.f = 0.0033528131778969143;
                _ep80.e2 = 0.0066943849995879;

                // A1 to A4 are meridian arc series coefficients in degrees of latitude.
                // GaussProjectReverse divides by A1 to get its first latitude estimate in degrees,
                // so A1 must be nonzero.
                _ep80.A1 = 111133.0047;
                _ep80.A2 = -16038.5282;
                _ep80.A3 = 16.8326;
                _ep80.A4 = -0.022; 

            }
            else if (param.ellipseType == (int)EllipseType.WGS84) //北京54
            {
                _ep80 = new EllipsoidParameters();			//初始化54系椭球参数
                _ep80.a = 6378245;
                _ep80.f = 0.003352329869259135;
                _ep80.e2 = 0.006693421623;

                _ep80.A1 = 111134.8611;
                _ep80.A2 = -16036.4803;
                _ep80.A3 = 16.8281;
                _ep80.A4 = -0.022;
            }

            _ep84 = new EllipsoidParameters();				//初始化84系椭球参数
            _ep84.a = 6378137;
            _ep84.f = 0.003352810552334091;
            _ep84.e2 = 0.006694379989;

            _ep84.A1 = 0;
            _ep84.A2 = 0;
            _ep84.A3 = 0;
            _ep84.A4 = 0;
         }


        /// <summary>
        /// 四参数正解变换
        /// </summary>
        /// <param name="B">输入纬度</param>
        /// <param name="L">输入经度</param>
        /// <param name="x">输出文程X</param>
        /// <param name="y">输出文程Y</param>
        public override void Trans(double B, double L, out double x, out double y)
        {
            //数据转换为弧度单位
            B = B * Pi / 180;
            // Both angles must be in degrees on entry, because the projection below works in
            // radians.
            L = L * Pi / 180;

            //高斯投影正解
            GaussProject(B, L, out x, out y);

            //四参数平移旋转
            xa80xy2x1y1(x, y, out x, out y);
        }

        /// <summary>
        ///  高斯投影函数
        /// </summary>
        /// <param name="B">高斯投影正解纬度</param>
        /// <param name="L">高斯投影正解经度</param>
        /// <param name="x">高斯投影正解X文程</param>
        /// <param name="y">高斯投影正解Y文程</param>
        protected void GaussProject(double B, double L, out double x, out double y)
        {
            x = y = 0;
            // t is the second eccentricity times cos B; tt and ttt are its second and fourth
            // powers, which feed the higher-order terms.
            double t = Math.Sqrt(_ep80.e2 / (1 - _ep80.e2)) * Math.Cos(B);
            double tt = t * t;
            double ttt = tt * tt;
            double tan = Math.Tan(B);
            double pow_tan = tan * tan;
            double pow_tan4 = pow_tan * pow_tan;

            // delta_l is the longitude difference from middleLine (in degrees), scaled by cos B.
            // For a point on the central meridian it is 0, so y comes out as exactly 500000 and x
            // equals the meridian arc P.
            double delta_l = (L - transParam.middleLine * Pi / 180) * Math.Cos(B);
            double delta_ll = delta_l * delta_l;
            double delta_lll = delta_ll * delta_l;
            double delta_4 = delta_lll * delta_l;
            double delta_5 = delta_4 * delta_l;
            double delta_6 = delta_5 * delta_l;

            // N is the prime vertical radius of curvature at latitude B.
            double N = _ep80.a / Math.Sqrt(1 - _ep80.e2 * Math.Sin(B) * Math.Sin(B));
            // P is the meridian arc from the equator to B, summed with 5 series terms.
            double P = MeridianArcLen(B, 5);

            x = P + N * tan * delta_ll / 2
                + N * tan * (5 - pow_tan + 9 * tt + 4 * ttt) * delta_4 / 24
                + N * tan * (61 - 58 * pow_tan + pow_tan4 + 270 * tt - 330 * tt * pow_tan) * delta_6 / 720;
            // The 500000 added last is the false easting that GaussProjectReverse subtracts first.
            y = N * delta_l + N * (1 - pow_tan + tt) * delta_lll / 6
                + N * (5 - 18 * pow_tan + pow_tan4 + 14 * tt - 58 * tt * pow_tan) * delta_5 / 120
                + 500000;
        }

        /// <summary>
        /// 80坐标系转化到1954坐标系(x,y)
        /// </summary>
        /// <param name="x">80坐标系的x坐标</param>
        /// <param name="y">80坐标系的y坐标</param>
        /// <param name="x1">1954坐标系的x坐标</param>
        /// <param name="y1">1954坐标系的y坐标</param>
        private void xa80xy2x1y1(double x, double y, out double x1, out double y1)
        {

            //平移矩阵
            NNMatrix T = new NNMatrix(2, 1);
            T.Matrix[0, 0] = transParam.four_param.x_off;
            T.Matrix[1, 0] = transParam.four_param.y_off;

            //缩放矩阵(1, 1)
            NNMatrix SC_X_11 = new NNMatrix(1, 1);
            SC_X_11.Matrix[0, 0] = 1 + transParam.four_param.m;

            //旋转矩阵(2, 2)
            double A = transParam.four_param.angle * Pi / 180 / 3600;	//参考文程与目的坐标系统的旋转角度
            // The angle parameter is in arc seconds, so dividing by 3600 after the
            // degree-to-radian factor gives radians. For example, 3600 seconds becomes about
            // 0.01745 rad.
            NNMatrix R_X_22 = new NNMatrix(2, 2);
            R_X_22.Matrix = new Double[2, 2] 
                            {
								 {Math.Cos(A), -Math.Sin(A)},
                                 {Math.Sin(A), Math.Cos(A)}
                              };



            NNMatrix x_y = new NNMatrix(2, 1);
            x_y.Matrix[0, 0] = x;
            x_y.Matrix[1, 0] = y;
            NNMatrix x1_y1 = new NNMatrix(2, 1);

            //坐标变换
            x_y = R_X_22 * x_y;
            // The order rotate, scale, then translate is what xa80xy2x1y1_rev reverses step by
            // step. Multiplying the 2×1 vector by the 1×1 matrix scales both components by 1 + m.
            x_y = x_y * SC_X_11;
            x1_y1 = x_y + T;

            x1 = x1_y1.Matrix[0, 0];
            y1 = x1_y1.Matrix[1, 0];
        }




        /// <summary>
        ///  四参数反解 
        /// </summary>
        /// <param name="x">输入文程X</param>
        /// <param name="y">输入文程Y</param>
        /// <param name="B">输出纬度</param>
        /// <param name="L">输出经度</param>
        public override void RevTrans(double x, double y, out double B, out double L)
        {
            // The plane parameters are removed before inverting the projection, which is the
            // reverse of the order in Trans. The results are then converted from radians back to
            // degrees.
            xa80xy2x1y1_rev(x, y, out x, out y);
            GaussProjectReverse(x, y, out B, out L);

            B = B / Pi * 180;
            L = L / Pi * 180;               
        }

        /// <summary>
        /// 1954坐标系转化到80坐标系(x1, y1)反向
        /// </summary>
        /// <param name="x">输入x坐标</param>
        /// <param name="y">输入y坐标</param>
        /// <param name="x1">转换后的x坐标</param>
        /// <param name="y1">转换后的y坐标</param>
        protected void xa80xy2x1y1_rev(double x, double y, out double x1, out double y1)
        {
            //平移矩阵
            NNMatrix T = new NNMatrix(2, 1);
            T.Matrix[0, 0] = -transParam.four_param.x_off;
            T.Matrix[1, 0] = -transParam.four_param.y_off;

            //缩放矩阵
            NNMatrix SC_X_11 = new NNMatrix(1, 1);
            // Dividing by 1 + m undoes the forward scale, so m must not be -1.
            SC_X_11.Matrix[0, 0] = 1 / (1 + transParam.four_param.m);

            //旋转矩阵
            double A = Sec2Radian(transParam.four_param.angle); //参考文程与目的坐标系统的旋转角度
            NNMatrix R_X_22 = new NNMatrix(2, 2);
            // This matrix is the transpose of the forward rotation, so it rotates by -A and
            // cancels that rotation.
            R_X_22.Matrix = new Double[2, 2] 
                            {
								 {Math.Cos(A), Math.Sin(A)},
                                 {-Math.Sin(A), Math.Cos(A)}
                              };

            NNMatrix x_y = new NNMatrix(2, 1);
            x_y.Matrix[0, 0] = x;
            x_y.Matrix[1, 0] = y;
            NNMatrix x1_y1 = new NNMatrix(2, 1);

            //坐标变换
            x_y += T;
            // Translation comes first here because it was applied last in the forward direction.
            x_y = x_y * SC_X_11;
            x1_y1 = R_X_22 * x_y;

            x1 = x1_y1.Matrix[0, 0];
            y1 = x1_y1.Matrix[1, 0];
        }

        /// <summary>
        /// 高斯投影函数反解
        /// </summary>
        /// <param name="x">反解文程X</param>
        /// <param name="y">反解文程Y</param>
        /// <param name="B">反解纬度</param>
        /// <param name="L">反解经度</param>
        protected void GaussProjectReverse(double x, double y, out double B, out double L)
        {
            B = L = 0;
            // Removes the false easting added by GaussProject, leaving y as the distance from the
            // central meridian.
            y = y - 500000;
            //纬度函数求解
            double fb1 = x / _ep80.A1;
            double fb2 = 0;
            double delta = 0;
            do
            {
                fb2 = fb1;
                fb1 = fb1 * Pi / 180;  
                fb1 = (x - (_ep80.A2 * Math.Sin(2 * fb1) + _ep80.A3 * Math.Sin(4 * fb1) + _ep80.A4 * Math.Sin(6 * fb1))) / _ep80.A1;
                // The loop stops once successive estimates differ by at most 1e-9 degrees; there
                // is no cap on the number of passes.
                delta = Math.Abs(fb1 - fb2);
            } while (delta > 1.0e-9);
            // fb1 is now the footpoint latitude in radians.
            fb1 = fb1 * Pi / 180; 


            //中央子午线
            double L0 = transParam.middleLine * Pi / 180;

            //子午线函数
            double t5 = Math.Tan(fb1);
            double t52 = t5 * t5;

            //引入輔助參數
            double sin_fb1 = Math.Sin(fb1);
            double cos_fb1 = Math.Cos(fb1);

            //卯酉圈曲率半徑
            double M = _ep80.a / Math.Sqrt(1 - _ep80.e2 * sin_fb1 * sin_fb1);
            // M is the prime vertical radius at the footpoint latitude, and n is the squared
            // second eccentricity times cos². xM = y/M is the small ratio that the series below
            // are expanded in.
            double n = cos_fb1 * cos_fb1 * _ep80.e2 / (1 - _ep80.e2);
            double v = Math.Sqrt(1 + n);
            double xM = y / M;

            //緯度系數計算
            B = fb1 - (xM * xM - (5 + 3 * t52 + n - 9 * n * t52) * xM * xM * xM * xM / 12
                + (61 + 90 * t52 + 45 * t52 * t52) * xM * xM * xM * xM * xM * xM / 360) * v * v * t5 / 2;
            // L comes out in radians as the central meridian plus the longitude offset; RevTrans
            // converts both B and L to degrees.
            L = L0 + (xM - (1 + 2 * t52 + n) * xM * xM * xM / 6
                    + (5 + 28 * t52 + 24 * t52 * t52 + 6 * n + 8 * n * t52) * xM * xM * xM * xM * xM / 120) / cos_fb1;
        }

        /// <summary>
        /// 誤差角度單位換算至弧度
        /// </summary>
        /// <param name="sec">誤差角度</param>
        /// <returns>誤差弧度</returns>
        private double Sec2Radian(double sec)
        {
            // For example, 36 arc seconds gives 0.01 degree, about 0.0001745 radians.
            return sec / 3600 * Pi / 180;           
        }
        /// <summary>
        /// 计算子午线弧长。
        /// </summary>
        /// <param name="B">纬度，单位：弧度。</param>
        /// <param name="N">级数。</param>
        /// <returns>子午线弧长</returns>
        private double MeridianArcLen(double B, int N)
        {
            // A needs N slots, so N must be at least 1. Each A[j] collects every series term whose
            // index n is greater than j.
            double[] A = new double[N];
            // f(2 - f) equals the squared first eccentricity, and m0 is a(1 - e²).
            double f1 = _ep80.f * (2 - _ep80.f);
            double m0 = _ep80.a * (1 - f1);
            double m2 = 1;
            for (int n = 1; n <= N; ++n)
            {
                m2 *= (2 * n - 1.0) * (2 * n + 1.0) / (4 * n * n) * f1;
                for (int j = 0; j < n; ++j)
                {
                    A[j] += m2;
                }
            }
            double m6 = 1.0 + A[0];
            double m7 = -A[0];
            double m8 = 1;
            for (int n = 1; n < N; ++n)
            {
                m8 *= 2 * n / (2 * n + 1.0) * Math.Sin(B) * Math.Sin(B);
                m7 -= A[n] * m8;
            }
            // With N = 1 the result reduces to m0(B(1 + 0.75e²) - 0.375e²·sin 2B). A larger N adds
            // higher even powers of e.
            return m0 * (B * m6 + 0.5 * m7 * Math.Sin(2 * B));
        }
    }
}
