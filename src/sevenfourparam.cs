namespace City.Common.Bms
{
    /// <summary>
    /// Holds a seven-parameter set (suffix 7) and a four-parameter set (suffix 4) side by side. It
    /// derives from neither SevenParam nor FourParam, so ParamTransTool throws when given it.
    /// </summary>
    public class SevenFourParam : Param
    {
        /// <summary>
        /// X平移 7
        /// </summary>
        public double x_off7;

        /// <summary>
        /// Y平移
        /// </summary>
        public double y_off7;

        /// <summary>
        /// Z平移
        /// </summary>
        public double z_off7;

        /// <summary>
        /// X旋转
        /// </summary>
        public double x_angle7;

        /// <summary>
        /// Y旋转
        /// </summary>
        public double y_angle7;

        /// <summary>
        /// Z旋转
        /// </summary>
        public double z_angle7;


        /// <summary>
        /// 尺度比
        /// </summary>
        public double m7;

        /// <summary>
        /// X平移4
        /// </summary>
        public double x_off4;
        /// <summary>
        /// Y平移
        /// </summary>
        public double y_off4;

        /// <summary>
        /// m比宜
        /// </summary>
        public double m4;

        /// <summary>
        /// 旋转
        /// </summary>
        public double angle4;
    }
}
