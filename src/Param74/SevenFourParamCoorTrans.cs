/*
 * Adds a plane four-parameter step after the base seven-parameter transform, and undoes it before
 * the base inverse. The constructor builds its own FourParam from the four values in
 * param.four_param.
 */
namespace City.Common.Bms.Param74
{
    /// <summary>
    /// 七参数加四参数坐标转换: the seven-parameter datum shift and Gauss projection, then the
    /// four-parameter plane transform; RevTrans undoes them in reverse order.
    /// </summary>
    public class SevenFourParamCoorTrans : SevenParamCoorTrans
    {
        private readonly City.Common.Bms.FourParam _fourParam;

        public SevenFourParamCoorTrans(TransParameter param)
            : base(param)
        {
            _fourParam = new City.Common.Bms.FourParam
            {
                x_off = param.four_param.x_off,
                y_off = param.four_param.y_off,
                m = param.four_param.m,
                angle = param.four_param.angle
            };
        }

        public override void Trans(double B, double L, out double x, out double y)
        {
            double z;
            base.Trans(B, L, out x, out y);
            // The plane step gets z = 0, and its z output is discarded.
            ParamTransTool.ParamTrans(_fourParam, x, y, 0, out x, out y, out z);
        }

        public override void RevTrans(double x, double y, out double B, out double L)
        {
            double z;
            // The four-parameter step is undone first because Trans applied it last.
            ParamTransTool.ParamTransReverse(_fourParam, x, y, 0, out x, out y, out z);
            base.RevTrans(x, y, out B, out L);
        }
    }
}
