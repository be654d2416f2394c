namespace City.Common.Bms
{
    /// <summary>
    /// m is applied as 1 + m. The three angles go straight into Sin and Cos, so they are radians,
    /// unlike FourParam's arc-seconds.
    /// </summary>
    public class SevenParam : Param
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
        /// Z平移
        /// </summary>
        public double z_off;

        /// <summary>
        /// X旋转
        /// </summary>
        public double x_angle;

        /// <summary>
        /// Y旋转
        /// </summary>
        public double y_angle;

        /// <summary>
        /// Z旋转
        /// </summary>
        public double z_angle;

        /// <summary>
        /// 尺度比
        /// </summary>
        public double m;
    }
}
