namespace City.Common.Bms
{
    /// <summary>
    /// ParamTransTool has no branch for this type, so passing it throws.
    /// </summary>
    public class SixParam : Param
    {
        /// <summary>
        /// 平面地方参考椭球坐标
        /// </summary>
        public double x0_local;
        /// <summary>
        /// Pairs with x0_local as one plane point.
        /// </summary>
        public double y0_local;

        /// <summary>
        /// 平面GPS点坐标
        /// </summary>
        public double x0_gps;
        /// <summary>
        /// Pairs with x0_gps as one plane point.
        /// </summary>
        public double y0_gps;

        /// <summary>
        /// 旋角
        /// </summary>
        public double angle;

        /// <summary>
        /// 尺度比
        /// </summary>
        public double m;
    }
}
