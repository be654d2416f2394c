/*
 * Holds the constants of one reference ellipsoid, filled by a switch on EllipseType: semi-major
 * axis a in metres, flattening f, first eccentricity squared e2 and four series coefficients.
 */
using System;

namespace City.Common.Bms
{
    public class EllipsoidParameters
    {
        // 椭球体参数
        public double a;   //长半径
        public double f;    //扁率

        public double e2;                    //第一偏心率平方
        public double A1, A2, A3, A4;        //子午线弧长系数

        /// <summary>
        /// Leaves every field zero, for callers that fill them themselves.
        /// </summary>
        public EllipsoidParameters()
        {
        }

        public EllipsoidParameters(EllipseType ellipseType)
        {
            // e2 is stored as its own literal and is not derived from f. BLXYZTrans reads e2,
            // while Project recomputes its eccentricity from f, so the two values must agree
            // whenever either is changed.
            switch (ellipseType)
            {
                case EllipseType.BeiJing54:
                    a = 6378245.0;
                    f = 0.0033523298692591354;
                    e2 = 0.006693421623;
                    A1 = 111134.8611;
                    A2 = -16036.4803;
                    A3 = 16.8281;
                    A4 = -0.022;
                    break;
                case EllipseType.XiAn80:
                    a = 6378140.0;
                    f = 0.0033528131778969143;
                    e2 = 0.0066943849995879;
                    A1 = 111133.0047;
                    A2 = -16038.5282;
                    A3 = 16.8326;
                    A4 = -0.022;
                    break;
                case EllipseType.WGS84:
                    a = 6378137.0;
                    f = 0.0033528106647474805;
                    e2 = 0.00669437999013;
                    A1 = 111133.0047;
                    A2 = -16038.5282;
                    A3 = 16.8326;
                    A4 = -0.022;
                    break;
                case EllipseType.CGCS2000:
                    a = 6378137.0;
                    f = 0.003352810681182319;
                    e2 = 0.0066943800229;
                    A1 = 111133.0047;
                    A2 = -16038.5282;
                    A3 = 16.8326;
                    A4 = -0.022;
                    break;
                case EllipseType.GoogleEarth:
                    // An f and e2 of zero make a sphere of radius a. A1 equals a·π/180, about
                    // 111319.49, the length of one degree of arc on that sphere.
                    a = 6378137;
                    f = 0.0;
                    e2 = 0.0;
                    A1 = 111319.490793274;
                    A2 = 0.0;
                    A3 = 0.0;
                    A4 = 0.0;
                    break;
                default:
                    // Any other value, such as an integer cast to EllipseType, throws here.
                    throw (new Exception("Unkown EllipseType"));
            }
        }
    }
}
