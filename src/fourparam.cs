namespace City.Common.Bms
{
    /// <summary>
    /// m is a scale offset applied as 1 + m; angle is in arc-seconds.
    /// </summary>
    public class FourParam : Param
    {
        /// <summary>
        /// X平移
        /// </summary>
        public double x_off;

        /// <summary>
        /// Y平移
        /// </summary>
        public double y_off;

        /// <summary>
        /// m比宜
        /// </summary>
        public double m;

        /// <summary>
        /// 旋转
        /// </summary>
        public double angle;
    }
}
