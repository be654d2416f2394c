/*
 * Converts WGS84 latitude and longitude in degrees to Gauss plane coordinates on a local
 * ellipsoid, and converts plane coordinates back. Trans turns degrees to radians, makes
 * Earth-centred XYZ on WGS84, applies the seven-parameter similarity transform, solves latitude
 * and longitude on the local ellipsoid by iteration, then projects about transParam.middleLine
 * with a 500000 m false easting. RevTrans runs the inverse of each step in reverse order. The
 * constructor fills _ep80 and _ep84, which every later step reads, and transParam supplies the
 * seven parameters and the central meridian.
 */
using System;

namespace City.Common.Bms.Param74 {
    /// <summary>
    /// 七参数坐标转换
    /// </summary>
    public class SevenParamCoorTrans : CoorTransBase {
        /// <summary>
        /// Local ellipsoid, either Beijing 1954 or IUGG75. A1–A4 are read only by
        /// GaussProjectReverse, and a, f and e2 are read by the projection and the XYZ conversions.
        /// </summary>
        private EllipsoidParameters _ep80;//1954 or 80
        /// <summary>
        /// WGS84 ellipsoid, used only for the geodetic and XYZ conversions at the WGS84 end.
        /// </summary>
        private EllipsoidParameters _ep84;//WGS84

        /// <summary>
        /// ellipseType must be 1 or 2; any other value leaves _ep80 null, so later calls that read
        /// it throw NullReferenceException.
        /// </summary>
        public SevenParamCoorTrans(TransParameter param) {
            this.transParam = param;
            //设置ellipse参数
            if (param.ellipseType == 2) {//IUGG75 GPS79
                _ep80 = new EllipsoidParameters();
                _ep80.a = 6378140.0;
                _ep80.f = 0.0033528131778969143;
                _ep80.e2 = 0.0066943849995879;

                // Meridian arc coefficients for arc = A1·B(degrees) + A2·sin2B + A3·sin4B +
                // A4·sin6B, in metres; A1 is roughly the metres per degree of latitude.
                _ep80.A1 = 111133.0047;
                _ep80.A2 = -16038.5282;
                _ep80.A3 = 16.8326;
                _ep80.A4 = -0.0220;
            }else if(param.ellipseType==1){//北京54
                _ep80 = new EllipsoidParameters();
                _ep80.a = 6378245.0;
                _ep80.f = 1.0 / 298.3;
                _ep80.e2 = 0.0066934216230;

                _ep80.A1 = 111134.8611;
                _ep80.A2 = -16036.4803;
                _ep80.A3 = 16.8281;
                _ep80.A4 = -0.0220;
            }

            _ep84 = new EllipsoidParameters();
            _ep84.a = 6378137.0;
            _ep84.f = 0.003352810552334091;
            _ep84.e2 = 0.00669437999013;

            // Zeroed because GaussProjectReverse is only ever called with _ep80, so these values
            // are never read.
            _ep84.A1 = 0.0;
            _ep84.A2 = 0.0;
            _ep84.A3 = 0.0;
            _ep84.A4 = 0.0;
        }

        /// <summary>
        /// B and L are in degrees. On return x is the northing along the meridian, and y is the
        /// easting with 500000 added. Heights are treated as zero throughout.
        /// </summary>
        public override void Trans(double B, double L, out double x, out double y) {
            double z = 0;
            //1、gms2d
            B = B * Math.PI / 180;//度到弧度
            L = L * Math.PI / 180;//度到弧度
            // BL2xyz has no height term, so the point is placed on the WGS84 ellipsoid surface.
            BL2xyz(B, L, out x, out y, out z, _ep84);
            //2、三维2d
            wgs84xyz2xa80xyz(x, y, z, out x, out y, out z);
            //3、gms2d
            xyz2BL(x, y, z, out B, out L, _ep80);
            //4、二维2d
            GaussProject(B, L, out x, out y);

        }

        /// <summary>
        /// 某二世界->某五三维空间  
        /// 七参数带正负号，下面的同理
        /// x1y1x2y2A1ARadianAmethod依次不同3x1 3x1 3x1 1x1 3x3 3x3 3x3 3x3
        /// M = A1A*A2*A3;
        /// A2 = D*M*All
        /// </summary>
        /// <param name="x">x1=x</param>
        /// <param name="y">y1=y</param>
        /// <param name="z">z1=z</param>
        /// <param name="x1"></param>
        /// <param name="y1"></param>
        /// <param name="z1"></param>
        protected void wgs84xyz2xa80xyz(double x, double y, double z, out double x1, out double y1, out double z1) {
            //1
            NNMatrix m1 = new NNMatrix(3, 1);
            // NNMatrix(rows, columns); m1 is the input XYZ as a 3x1 column vector.
            m1.Matrix[0, 0] = x;
            m1.Matrix[1, 0] = y;
            m1.Matrix[2, 0] = z;
            //2
            NNMatrix m2 = new NNMatrix(3, 1);
            m2.Matrix[0, 0] = this.transParam.seven_param.x_off;
            m2.Matrix[1, 0] = this.transParam.seven_param.y_off;
            m2.Matrix[2, 0] = this.transParam.seven_param.z_off;
            //3
            NNMatrix m3 = new NNMatrix(3, 1);
            //4
            NNMatrix m4 = new NNMatrix(1, 1);
            // m is a dimensionless scale difference; for example m = 2e-6 gives a factor of
            // 1.000002.
            m4.Matrix[0, 0] = 1.0 + this.transParam.seven_param.m;
            //5
            NNMatrix m5 = new NNMatrix(3, 3);
            // Rotation about the X axis by x_angle, which is given in arc-seconds and converted by
            // Sec2Radian; m6 and m7 do the same for Y and Z.
            m5.Matrix = new double[3, 3] {  
            {1,0                                                        ,0                                                      },
            {0,Math.Cos(Sec2Radian(this.transParam.seven_param.x_angle)),Math.Sin(Sec2Radian(this.transParam.seven_param.x_angle))},
            {0,-Math.Sin(Sec2Radian(this.transParam.seven_param.x_angle)),Math.Cos(Sec2Radian(this.transParam.seven_param.x_angle))}
            };
            //6
            NNMatrix m6 = new NNMatrix(3, 3);
            m6.Matrix = new double[3, 3] {  
            {Math.Cos(Sec2Radian(this.transParam.seven_param.y_angle)),0,-Math.Sin(Sec2Radian(this.transParam.seven_param.y_angle))},
            {0                                                        ,1,0                                                    },
            {Math.Sin(Sec2Radian(this.transParam.seven_param.y_angle)),0,Math.Cos(Sec2Radian(this.transParam.seven_param.y_angle))}
            };
            //7
            NNMatrix m7 = new NNMatrix(3, 3);
            m7.Matrix = new double[3, 3] {  
            {Math.Cos(Sec2Radian(this.transParam.seven_param.z_angle)) ,Math.Sin(Sec2Radian(this.transParam.seven_param.z_angle)),0},
            {-Math.Sin(Sec2Radian(this.transParam.seven_param.z_angle)),Math.Cos(Sec2Radian(this.transParam.seven_param.z_angle)),0},
            {0                                                         ,0                                                        ,1}
            };
            //pm
            NNMatrix pm = new NNMatrix(3, 3);
            // The combined rotation is Rx·Ry·Rz. xa80xyz2wgs84xyz inverts it as Rz(−)·Ry(−)·Rx(−),
            // so both methods must keep this order.
            pm = m5 * m6;
            pm = pm * m7;

            //p = A2 = D*A*A1*P - X
            m3 = m1 * m4;
            m3 = pm * m3;
            m3 = m3 + m2;

            x1 = m3.Matrix[0, 0];
            y1 = m3.Matrix[1, 0];
            z1 = m3.Matrix[2, 0];

        }

        /// <summary>
        /// k1-1k2
        /// </summary>
        /// <param name="B">弧度</param>
        /// <param name="L">弧度</param>
        /// <param name="x">x1=x</param>
        /// <param name="y">y1=y</param>
        protected void GaussProject(double B, double L, out double x, out double y) {
            // t holds e'·cosB, so t2 is that value squared; p holds tanB; l is the longitude
            // difference in radians times cosB.
            x = y = 0;
            double eTT2 = this._ep80.e2 / (1 - this._ep80.e2);
            double t = Math.Sqrt(eTT2) * Math.Cos(B);
            double t2 = t * t;
            double t4 = t2 * t2;
            double p = Math.Tan(B);
            double p2 = p * p;
            double p4 = p2 * p2;
            // middleLine is the central meridian in degrees. A point on it gives l = 0, so x = s
            // and y = 500000.
            double l = (L - this.transParam.middleLine * Math.PI / 180) * Math.Cos(B);
            double l2 = l * l;
            double l3 = l2 * l;
            double l4 = l3 * l;
            double l5 = l4 * l;
            double l6 = l5 * l;
            // v is the prime-vertical radius of curvature at B; s is the meridian arc from the
            // equator, summed with 5 series terms.
            double v = this._ep80.a / Math.Sqrt(1 - this._ep80.e2 * Math.Sin(B) * Math.Sin(B));
            double s = MeridianArcLen(B, 5);//计算子午线弧长

            // The northing series runs to l^6 and the easting series runs to l^5. The easting then
            // gets the 500000 m false easting added.
            x = s + v * p * l2 / 2 + v * p * (5 - p2 + 9 * t2 + 4 * t4) * l4 / 24
                + v * p * (61 - 58 * p2 + p4 + 270 * t2 - 330 * t2 * p2) * l6 / 720;
            y = v * l + v * (1 - p2 + t2) * l3 / 6 + v * (5 - 18 * p2 + p4 + 14 * t2 - 58 * t2 * p2) * l5 / 120 + 500000.0;

        }

        /// <summary>
        /// 二维平面坐标反算
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="B"></param>
        /// <param name="L"></param>
        public override void RevTrans(double x, double y, out double B, out double L) {
            // x and y are plane metres on the local ellipsoid; B and L come back in WGS84 degrees.
            // The height produced by the inverse datum shift is dropped in xyz2BL.
            double z = 0;

            GaussProjectReverse(x, y, out B, out L);
            BL2xyz(B, L, out x, out y, out z, this._ep80);
            //xa80xyz2wgs84xyz
            xa80xyz2wgs84xyz(x, y, z, out x, out y, out z);
            xyz2BL(x, y, z, out B, out L, this._ep84);
            B = B / Math.PI * 180;
            L = L / Math.PI * 180;

        }

        /// <summary>
        /// 二维平面坐标反算
        /// </summary>
        /// <param name="x">x1=x</param>
        /// <param name="y">y1=y2-500000</param>
        /// <param name="B"></param>
        /// <param name="L"></param>
        protected void GaussProjectReverse(double x, double y, out double B, out double L) {
            B = L = 0;
            // Removes the false easting added by GaussProject, so y = 500000 maps back to the
            // central meridian.
            y = y - 500000;

            // Iterates for the footpoint latitude in degrees. Each pass converts the estimate to
            // radians only to evaluate the sine terms, then solves the arc formula again for
            // degrees. The loop stops when the change is at most 1e-9 degrees.
            double ba = x / this._ep80.A1;
            double ba2=0;
            double differ=0;

            do {
                ba2 = ba;

                ba = ba * Math.PI / 180;
                ba = (x - (this._ep80.A2 * Math.Sin(2 * ba) + this._ep80.A3 * Math.Sin(4 * ba) + this._ep80.A4 * Math.Sin(6 * ba))) / this._ep80.A1;
                differ = Math.Abs(ba - ba2);
            } while (differ > 1E-9);

            ba = ba * Math.PI / 180;//弧度制
            double L0 = this.transParam.middleLine * Math.PI / 180;
            double sinBa = Math.Sin(ba);
            double cosBa = Math.Cos(ba);
            double tanBa = Math.Tan(ba);
            double tan2Ba = tanBa * tanBa;
            // vBa is the prime-vertical radius at the footpoint, eTT2 is e'²·cos²B there, v1Ba
            // squared is 1 + eTT2, and temp is the easting over vBa.
            double vBa = this._ep80.a / Math.Sqrt(1 - this._ep80.e2 * sinBa * sinBa);
            double eTT2 = cosBa * cosBa * this._ep80.e2 / (1 - this._ep80.e2);
            double v1Ba = Math.Sqrt(1 + eTT2);
            double temp = y / vBa;

            // Subtracts a series in temp up to the sixth power from the footpoint latitude. With y
            // = 500000, temp is 0, so B equals the footpoint latitude and L equals L0.
            B = ba - (temp * temp - (5d + 3d * tan2Ba + eTT2 - 9 * eTT2 * tan2Ba) * temp * temp * temp * temp / 12d
                + (61d + 90 * tan2Ba + 45 * tan2Ba * tan2Ba) * temp * temp * temp * temp * temp * temp / 360)
                * v1Ba * v1Ba * tanBa / 2;
            // The longitude offset is a series in temp up to the fifth power, divided by cos of
            // the footpoint latitude.
            L = L0 + (temp - (1d + 2 * tan2Ba + eTT2) * temp * temp * temp / 6 + (5d + 28 * tan2Ba + 24 * tan2Ba * tan2Ba + 6 * eTT2 + 8 * eTT2 * tan2Ba) * temp * temp * temp * temp * temp / 120)/cosBa;

        }

        /// <summary>
        /// p坐标系统->x坐标系统    
        /// 七参数带正负号，下面的同理
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <param name="x1"></param>
        /// <param name="y1"></param>
        /// <param name="z1"></param>
        protected void xa80xyz2wgs84xyz(double x, double y, double z, out double x1, out double y1, out double z1) {
            //1
            NNMatrix m1 = new NNMatrix(3, 1);
            // Uses the same layout as wgs84xyz2xa80xyz, with every parameter inverted.
            m1.Matrix[0, 0] = x;
            m1.Matrix[1, 0] = y;
            m1.Matrix[2, 0] = z;
            //2
            NNMatrix m2 = new NNMatrix(3, 1);
            m2.Matrix[0, 0] = -this.transParam.seven_param.x_off;
            m2.Matrix[1, 0] = -this.transParam.seven_param.y_off;
            m2.Matrix[2, 0] = -this.transParam.seven_param.z_off;
            //3
            NNMatrix m3 = new NNMatrix(3, 1);
            //4
            NNMatrix m4 = new NNMatrix(1, 1);
            // Dividing by 1 + m undoes the forward scale; because scaling commutes with rotation,
            // it can be applied last.
            m4.Matrix[0, 0] = 1.0 / (1.0 + this.transParam.seven_param.m);
            //5
            NNMatrix m5 = new NNMatrix(3, 3);
            m5.Matrix = new double[3, 3] {  
            {1,0                                                        ,0                                                      },
            {0,Math.Cos(-Sec2Radian(this.transParam.seven_param.x_angle)),Math.Sin(-Sec2Radian(this.transParam.seven_param.x_angle))},
            {0,-Math.Sin(-Sec2Radian(this.transParam.seven_param.x_angle)),Math.Cos(-Sec2Radian(this.transParam.seven_param.x_angle))}
            };
            //6
            NNMatrix m6 = new NNMatrix(3, 3);
            m6.Matrix = new double[3, 3] {  
            {Math.Cos(-Sec2Radian(this.transParam.seven_param.y_angle)),0,-Math.Sin(-Sec2Radian(this.transParam.seven_param.y_angle))},
            {0                                                        ,1,0                                                    },
            {Math.Sin(-Sec2Radian(this.transParam.seven_param.y_angle)),0,Math.Cos(-Sec2Radian(this.transParam.seven_param.y_angle))}
            };
            //7
            NNMatrix m7 = new NNMatrix(3, 3);
            m7.Matrix = new double[3, 3] {  
            {Math.Cos(-Sec2Radian(this.transParam.seven_param.z_angle)) ,Math.Sin(-Sec2Radian(this.transParam.seven_param.z_angle)),0},
            {-Math.Sin(-Sec2Radian(this.transParam.seven_param.z_angle)),Math.Cos(-Sec2Radian(this.transParam.seven_param.z_angle)),0},
            {0                                                         ,0                                                        ,1}
            };
            //pm
            NNMatrix pm = new NNMatrix(3, 3);
            // Negated angles in reversed order give the inverse of the forward Rx·Ry·Rz.
            pm = m7 * m6;
            pm = pm * m5;

            // Undoes the forward steps in reverse order: first subtract T, then rotate back, then
            // unscale.
            m3 = m1 + m2;
            m3 = pm * m3;
            m3 = m3 * m4;

            x1 = m3.Matrix[0, 0];
            y1 = m3.Matrix[1, 0];
            z1 = m3.Matrix[2, 0];

        }

        /// <summary>
        /// 空间直角坐标计算公式
        /// </summary>
        /// <param name="B">弧度</param>
        /// <param name="L">弧度</param>
        /// <param name="x">x1=x</param>
        /// <param name="y">y1=y</param>
        /// <param name="z">z1=z</param>
        protected void BL2xyz(double B, double L, out double x, out double y, out double z, EllipsoidParameters ep) {
            double v = 0;
            // v is the prime-vertical radius. For B = 0 the method returns x = a·cosL, y = a·sinL
            // and z = 0.
            v = ep.a / Math.Sqrt(1 - ep.e2 * Math.Sin(B) * Math.Sin(B));

            x = v * Math.Cos(B) * Math.Cos(L);
            y = v * Math.Cos(B) * Math.Sin(L);
            z = v * (1 - ep.e2) * Math.Sin(B);

        }

        //迭代法    弧度制计算
        protected void xyz2BL(double x, double y, double z, out double B, out double L, EllipsoidParameters ep) {
            // L comes from Atan2, so it lies in (−π, π] and is correct in every quadrant.
            B = L = 0;
            L = Math.Atan2(y, x);

            double BA = 0;

            // Starts from B = 0 and recomputes the radius from the previous B on each pass.
            // Because no height is solved, this matches BL2xyz only for points with zero height.
            // The loop stops when the change is at most 1e-9 radians.
            do {
                BA = B;

                double v = ep.a / Math.Sqrt(1 - ep.e2 * Math.Sin(BA) * Math.Sin(BA));
                B = Math.Atan2(z + ep.e2 * v * Math.Sin(BA), Math.Sqrt(x * x + y * y));

            } while (Math.Abs(B - BA) > 1E-9);

        }

        private double Sec2Radian(double sec) {
            // Arc-seconds to radians; for example 3600 seconds gives π/180.
            return sec / 3600.0 * Math.PI / 180.0;
        }

        //请在EllipsoidParameters中设置需要用到的a，f，e2
        //计算子午线弧长
        private double MeridianArcLen(double B, int N) {
            // t is e² computed from f as f(2 − f), and t1 is a(1 − e²).
            double[] ci = new double[N];
            double t = _ep80.f * (2.0 - _ep80.f);
            double t1 = _ep80.a * (1.0 - t);
            double t3 = 1;

            // Term i of t3 is the product over k = 1..i of (2k−1)(2k+1)/(4k²)·e²; the first term
            // is 0.75e². ci[j] ends up as the sum of terms j+1 through N.
            for (int i = 1; i <= N; i++) {
                t3 = t3 * (2.0 * i - 1.0) * (2.0 * i + 1.0) / (4.0 * i * i) * t;
                for (int j = 0; j < i; j++) {
                    ci[j] = ci[j] + t3;
                }
            }
            // The arc is t1·(B·th + ½·tm·sin2B). tm is a series in sin²B whose weights grow by
            // 2i/(2i+1) per step; the first weight is 2/3·sin²B.
            double th = 1.0 + ci[0];
            double tm = -ci[0];
            double sR = 1;
            for (int i = 1; i < N; i++) {
                sR = sR * 2.0 * i / (2.0 * i + 1.0) * Math.Sin(B) * Math.Sin(B);
                tm = tm + -ci[i] * sR;
            }
            return t1 * (B * th + 0.5 * tm * Math.Sin(2.0 * B));

        }
    }
}
