/*
 * Applies a plane four-parameter or a spatial seven-parameter similarity transform to one point,
 * and also its inverse, choosing the formula by the runtime type of the Param passed in. Each
 * branch loads the parameters into NNMatrix column vectors and rotation matrices, then combines
 * rotation, a scale of 1 + m and translation, and reads the result back. The ref overload only
 * wraps the out overload, so both share one set of formulas. Any other Param subclass, or null,
 * ends in an exception.
 */
using City.Common.Bms;
using System;

namespace City.Common.Bms
{
    public class ParamTransTool
    {
        /// <summary>
        /// 图形转换
        /// </summary>
        /// <param name="param"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        public static void ParamTrans(Param param,
                                            ref double x, ref double y, ref double z)
        {
            double x1,y1,z1;
            // The out overload takes x, y and z by value, so the caller's variables change only
            // through the three assignments after this call.
            ParamTrans(param, x, y, z, out x1, out y1, out z1);
            x = x1;
            y = y1;
            z = z1;
        }

        public static void ParamTrans(Param param,
                                            double x, double y, double z,
                                            out double x1, out double y1, out double z1)
        {

            // 四参数
            if (param is FourParam)
            {
                FourParam fp = (FourParam)param;
                NNMatrix moveMatrix = new NNMatrix(2, 1);
                moveMatrix.Matrix[0, 0] = fp.x_off;
                moveMatrix.Matrix[1, 0] = fp.y_off;

                NNMatrix mMatrix = new NNMatrix(1, 1);
                // Scale enters as 1 + m, so m is the deviation from unity: m = 0.0001 stretches
                // lengths by 1.0001.
                mMatrix.Matrix[0, 0] = 1 + fp.m;

                // 角秒转换为弧度
                double angleRad = ((fp.angle * System.Math.PI) / 180) / 3600;
                // This is a counter-clockwise rotation by angleRad. With angle = 324000
                // arc-seconds (90°), the point (100, 0) becomes (0, 100) before scaling and
                // offsets.
                NNMatrix rotateMatrix = new NNMatrix(2, 2);
                rotateMatrix.Matrix = new double[2, 2] {
                    { System.Math.Cos(angleRad), -System.Math.Sin(angleRad) },
                    { System.Math.Sin(angleRad), System.Math.Cos(angleRad) }
                };

                NNMatrix m = new NNMatrix(2, 1);
                m.Matrix[0, 0] = x;
                m.Matrix[1, 0] = y;

                NNMatrix fp_last = new NNMatrix(2, 1);
                // The order is rotate, then scale through the 1×1 matrix, then translate: x1 =
                // (1+m)(x·cosθ − y·sinθ) + x_off and y1 = (1+m)(x·sinθ + y·cosθ) + y_off.
                m = rotateMatrix * m;
                m *= mMatrix;
                fp_last = m + moveMatrix;

                x1 = fp_last.Matrix[0, 0];
                y1 = fp_last.Matrix[1, 0];
                // The four-parameter form is planar, so z passes through unchanged.
                z1 = z;
            }
            // 七参数
            else if (param is SevenParam)
            {
                SevenParam sp = (SevenParam)param;
                NNMatrix coordMatrix = new NNMatrix(3, 1);
                coordMatrix.Matrix[0, 0] = x;
                coordMatrix.Matrix[1, 0] = y;
                coordMatrix.Matrix[2, 0] = z;

                NNMatrix moveMatrix = new NNMatrix(3, 1);
                moveMatrix.Matrix[0, 0] = sp.x_off;
                moveMatrix.Matrix[1, 0] = sp.y_off;
                moveMatrix.Matrix[2, 0] = sp.z_off;

                NNMatrix coordOne = new NNMatrix(3, 1);

                NNMatrix mMatrix = new NNMatrix(1, 1);
                mMatrix.Matrix[0, 0] = 1 + sp.m;

                // Unlike the four-parameter branch, the three angles are used directly as radians,
                // with no arc-second conversion.
                NNMatrix xMatrix = new NNMatrix(3, 3);
                xMatrix.Matrix = new double[3, 3] {
                    { 1 ,0 ,0 },
                    { 0, System.Math.Cos(sp.x_angle), System.Math.Sin(sp.x_angle) },
                    { 0, -System.Math.Sin(sp.x_angle), System.Math.Cos(sp.x_angle)}
                };

                NNMatrix yMatrix = new NNMatrix(3, 3);
                yMatrix.Matrix = new double[3, 3] {
                    { System.Math.Cos(sp.y_angle) ,0 ,-System.Math.Sin(sp.y_angle)},
                    { 0, 1, 0 },
                    { System.Math.Sin(sp.y_angle), 0, System.Math.Cos(sp.y_angle) }
                };

                NNMatrix zMatrix = new NNMatrix(3, 3);
                zMatrix.Matrix = new double[3, 3] {
                    { System.Math.Cos(sp.z_angle) ,System.Math.Sin(sp.z_angle) ,0},
                    { -System.Math.Sin(sp.z_angle), System.Math.Cos(sp.z_angle), 0 },
                    { 0, 0 ,1 }
                };

                NNMatrix angleMatrix = new NNMatrix(3, 3);
                // The combined rotation is Rz·Ry·Rx, so Rx acts on the vector first.
                angleMatrix = zMatrix * yMatrix;
                angleMatrix *= xMatrix;

                // Scale comes before rotation. Because it is a single factor, this order does not
                // change the result. Offsets are added last.
                coordOne = coordMatrix * mMatrix;
                coordOne = angleMatrix * coordOne;
                coordOne = coordOne + moveMatrix;

                x1 = coordOne.Matrix[0, 0];
                y1 = coordOne.Matrix[1, 0];
                z1 = coordOne.Matrix[2, 0];
            }
            else
            {
                // Reached for every other Param subclass, such as TwoParam or SixParam, and for
                // null, since an is-test on null is false.
                throw (new Exception("No Implement"));
            }
        }

        /// <summary>
        /// 图形反向转换
        /// </summary>
        /// <param name="param"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <param name="x1"></param>
        /// <param name="y1"></param>
        /// <param name="z1"></param>
        public static void ParamTransReverse(Param param, double x, double y, double z, out double x1, out double y1, out double z1)
        {
            // 四参数
            if (param is FourParam)
            {
                FourParam fp = (FourParam)param;
                NNMatrix moveMatrix = new NNMatrix(2, 1);
                moveMatrix.Matrix[0, 0] = -fp.x_off;
                moveMatrix.Matrix[1, 0] = -fp.y_off;

                NNMatrix mMatrix = new NNMatrix(1, 1);
                // 1 / (1 + m) inverts the forward scale. An m of −1 divides by zero and gives an
                // infinite factor rather than an exception.
                mMatrix.Matrix[0, 0] = 1 / (1 + fp.m);

                // 角秒转换为弧度
                double angleRad = ((fp.angle * System.Math.PI) / 180) / 3600;
                NNMatrix rotateMatrix = new NNMatrix(2, 2);
                // This is the transpose of the forward matrix, which is also its inverse, so it
                // turns points clockwise by angleRad.
                rotateMatrix.Matrix = new double[2, 2] {
                    { System.Math.Cos(angleRad), System.Math.Sin(angleRad) },
                    { -System.Math.Sin(angleRad), System.Math.Cos(angleRad) }
                };

                NNMatrix m = new NNMatrix(2, 1);
                m.Matrix[0, 0] = x;
                m.Matrix[1, 0] = y;

                NNMatrix fp_last = new NNMatrix(2, 1);
                // The steps run in the reverse of the forward order: remove the translation,
                // remove the scale, then rotate back. Feeding a forward result in returns the
                // input up to rounding.
                m = m + moveMatrix;
                m = m * mMatrix;
                fp_last = rotateMatrix * m;

                x1 = fp_last.Matrix[0, 0];
                y1 = fp_last.Matrix[1, 0];
                z1 = z;
            }
            // 七参数
            else if (param is SevenParam)
            {
                SevenParam sp = (SevenParam)param;
                NNMatrix coordMatrix = new NNMatrix(3, 1);
                coordMatrix.Matrix[0, 0] = x;
                coordMatrix.Matrix[1, 0] = y;
                coordMatrix.Matrix[2, 0] = z;

                NNMatrix moveMatrix = new NNMatrix(3, 1);
                // Negated offsets undo the forward translation. It must come first here because it
                // was the last forward step.
                moveMatrix.Matrix[0, 0] = -sp.x_off;
                moveMatrix.Matrix[1, 0] = -sp.y_off;
                moveMatrix.Matrix[2, 0] = -sp.z_off;

                NNMatrix coordOne = new NNMatrix(3, 1);

                NNMatrix mMatrix = new NNMatrix(1, 1);
                mMatrix.Matrix[0, 0] = 1 / (1 + sp.m);

                NNMatrix xMatrix = new NNMatrix(3, 3);
                // Each angle is negated; the matrices are built as in the forward case and
                // multiplied in the reverse order, Rx·Ry·Rz, which inverts Rz·Ry·Rx.
                double xAngle = -sp.x_angle, yAngle = -sp.y_angle, zAngle = -sp.z_angle;
                xMatrix.Matrix = new double[3, 3] {
                    { 1 ,0 ,0 },
                    { 0, System.Math.Cos(xAngle), System.Math.Sin(xAngle) },
                    { 0, -System.Math.Sin(xAngle), System.Math.Cos(xAngle)}
                };

                NNMatrix yMatrix = new NNMatrix(3, 3);
                yMatrix.Matrix = new double[3, 3] {
                    { System.Math.Cos(yAngle) ,0 ,-System.Math.Sin(yAngle)},
                    { 0, 1, 0 },
                    { System.Math.Sin(yAngle), 0, System.Math.Cos(yAngle) }
                };

                NNMatrix zMatrix = new NNMatrix(3, 3);
                zMatrix.Matrix = new double[3, 3] {
                    { System.Math.Cos(zAngle) ,System.Math.Sin(zAngle) ,0},
                    { -System.Math.Sin(zAngle), System.Math.Cos(zAngle), 0 },
                    { 0, 0 ,1 }
                };

                NNMatrix angleMatrix = new NNMatrix(3, 3);
                angleMatrix = xMatrix * yMatrix;
                angleMatrix *= zMatrix;

                // Translate, rotate, then scale by 1/(1 + m): the exact reverse of the forward
                // scale-rotate-translate order.
                coordOne = coordMatrix + moveMatrix;
                coordOne = angleMatrix * coordOne;
                coordOne *= mMatrix;

                x1 = coordOne.Matrix[0, 0];
                y1 = coordOne.Matrix[1, 0];
                z1 = coordOne.Matrix[2, 0];
            }
            else
            {
                // Same fall-through as in the forward method.
                throw (new Exception("No Implement"));
            }
        }
    }
}
