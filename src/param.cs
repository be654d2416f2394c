/*
 * Abstract base whose subclass type selects the transform ParamTransTool applies.
 */
namespace City.Common.Bms
{
    public abstract class Param
    {
        public double x_move;
        public double y_move;
        public double lon_off;
        public double lat_off;
    }
}
