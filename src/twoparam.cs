namespace City.Common.Bms
{
    /// <summary>
    /// A shift only; ParamTransTool has no branch for it and throws.
    /// </summary>
    public class TwoParam : Param
    {
        /// <summary>
        /// X平移
        /// </summary>
        public double x_off;

        /// <summary>
        /// Y平移
        /// </summary>
        public double y_off;
    }
}
