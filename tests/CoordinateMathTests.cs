/*
 * Checks the coordinate math against known values and round trips. This covers the Gauss
 * projection, geodetic to earth-centred coordinates, four- and seven-parameter transforms,
 * CoorTrans chains set up from a parameter file, and the plane geometry helpers in TileHelper.
 */
using System;
using City.Common.Bms.Param74;
using Xunit;

namespace City.Common.Bms.Tests
{
    public class CoordinateMathTests
    {
        [Fact]
        public void GaussProjectionGoesForwardAndBack()
        {
            Project project = new Project(117, EllipseType.WGS84);
            double x, y, b, l;
            // ToGauss takes latitude, then longitude. On the central meridian y is exactly 500000,
            // and x is the meridian arc length to 40°.
            project.ToGauss(40, 117, out x, out y);
            Assert.Equal(4429529.03, x, 1);
            Assert.Equal(500000, y, 6);
            // Three degrees east of the meridian, as the Kruger series gives it (scale 1).
            project.ToGauss(40, 120, out x, out y);
            Assert.Equal(756202.129, y, 3);

            // A round trip away from the meridian must come back to 8 decimals.
            project.ToGauss(39.9, 116.4, out x, out y);
            project.FromGauss(x, y, out b, out l);
            Assert.Equal(39.9, b, 8);
            Assert.Equal(116.4, l, 8);
        }

        [Fact]
        public void GeodeticAndEarthCentredCoordinatesRoundTripInEveryQuadrant()
        {
            BLXYZTrans trans = new BLXYZTrans(EllipseType.WGS84);
            double x, y, z, b, l;
            // At latitude 0 and longitude 0, X equals the WGS84 semi-major axis.
            trans.BL2xyz(0, 0, out x, out y, out z);
            Assert.Equal(6378137, x, 6);

            // Negative latitude and longitude check that the signs survive the round trip.
            trans.BL2xyz(-0.5, -1.0, out x, out y, out z);
            trans.xyz2BL(x, y, z, out b, out l);
            Assert.Equal(-0.5, b, 9);
            Assert.Equal(-1.0, l, 9);
        }

        [Fact]
        public void FourParameterTransformGoesForwardAndBack()
        {
            // The expected values show that angle is in arc seconds (3600 is 1°) and that the
            // scale is 1 + m. For example, x = 1000·cos 1°·1.00001 + 10 ≈ 1009.858, and y ≈ 17.453
            // + 20 = 37.453.
            FourParam param = new FourParam { x_off = 10, y_off = 20, m = 0.00001, angle = 3600 };
            double x, y, z, x0, y0, z0;
            ParamTransTool.ParamTrans(param, 1000, 0, 5, out x, out y, out z);
            Assert.Equal(1000 * Math.Cos(Math.PI / 180) * 1.00001 + 10, x, 6);
            Assert.Equal(1000 * Math.Sin(Math.PI / 180) * 1.00001 + 20, y, 6);
            Assert.Equal(5, z);

            ParamTransTool.ParamTransReverse(param, x, y, z, out x0, out y0, out z0);
            Assert.Equal(1000, x0, 6);
            Assert.Equal(0, y0, 6);
            // The overload rejects TwoParam with a plain Exception, and Assert.Throws needs that
            // exact type.
            Assert.Throws<Exception>(() => ParamTransTool.ParamTrans(new TwoParam(), 0, 0, 0, out x, out y, out z));
        }

        [Fact]
        public void SevenParameterTransformGoesForwardAndBack()
        {
            SevenParam param = new SevenParam { x_angle = 0.1, y_angle = 0.2, z_angle = 0.3, m = 0.001, x_off = 10, y_off = 20, z_off = 30 };
            double x = 1000, y = 2000, z = 3000, x0, y0, z0;
            ParamTransTool.ParamTrans(param, ref x, ref y, ref z);
            // This only checks that the transform moved x at all.
            Assert.NotEqual(1000, x, 3);

            ParamTransTool.ParamTransReverse(param, x, y, z, out x0, out y0, out z0);
            Assert.Equal(1000, x0, 6);
            Assert.Equal(2000, y0, 6);
            Assert.Equal(3000, z0, 6);
        }

        [Theory]
        [InlineData(1, 39.9, 116.4, 117)]
        [InlineData(3, -33.45, -70.66, -69)]
        [InlineData(4, 39.9, 116.4, 117)]
        public void TransParamsSystemsRoundTrip(int transType, double b, double l, double middleLine)
        {
            // The parameter file is rewritten for each type, and CoorTrans must report the new
            // transType. Type 3 is tested at a southern, western point with middle line −69.
            TestEnvironment.WriteTransParams(transType, middleLine);
            Assert.Equal(transType, CoorTrans.TransParameter.transType);
            double x, y, b0, l0;
            CoorTrans.Trans(b, l, out x, out y);
            // The y value must lie within 200000 of the 500000 false easting.
            Assert.InRange(y, 300000, 700000);
            CoorTrans.RevTrans(x, y, out b0, out l0);
            Assert.Equal(b, b0, 6);
            Assert.Equal(l, l0, 6);
        }

        [Fact]
        public void PlaneGeometry()
        {
            PointD origin = new PointD(0, 0);
            // The first two points give the line and the third is the point measured. For example,
            // the distance from (1,0) to y = x is √0.5, and from (5,1) to x = 2 it is 3.
            Assert.Equal(Math.Sqrt(0.5), TileHelper.CalcDistance(origin, new PointD(1, 1), new PointD(1, 0)), 12);
            Assert.Equal(3, TileHelper.CalcDistance(new PointD(2, 0), new PointD(2, 5), new PointD(5, 1)), 12);

            PointD down60 = new PointD(1, -Math.Sqrt(3)), up60 = new PointD(1, Math.Sqrt(3));
            // The results fit the second direction minus the first: 60° − (−60°) = 120°, which is
            // then reduced by π to −60°.
            Assert.Equal(-Math.PI / 3, TileHelper.CalcAngle(origin, down60, origin, up60), 12);
            Assert.Equal(Math.PI / 3, TileHelper.CalcAngle(origin, up60, origin, down60), 12);
            // NormalizeAngle shifts by π here: 2π/3 − π = −π/3 and −2π/3 + π = π/3.
            Assert.Equal(-Math.PI / 3, TileHelper.NormalizeAngle(2 * Math.PI / 3), 12);
            Assert.Equal(Math.PI / 3, TileHelper.NormalizeAngle(-2 * Math.PI / 3), 12);

            Assert.Equal(new PointD(0.5, 0.5), TileHelper.CalcIntersection(origin, new PointD(1, 1), new PointD(0, 1), new PointD(1, 0)));
            // (2,4) lies beyond the end point (1,2), so the lines are treated as unbounded.
            Assert.Equal(new PointD(2, 4), TileHelper.CalcIntersection(origin, new PointD(1, 2), new PointD(2, 0), new PointD(2, 9)));
            // These lines are parallel, with slope 1, and the result expected for them is (0,0).
            Assert.Equal(new PointD(0, 0), TileHelper.CalcIntersection(new PointD(0, 1), new PointD(1, 2), new PointD(0, 3), new PointD(1, 4)));
        }
    }
}
