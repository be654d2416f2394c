/*
 * Field-free Param subtype; ParamTransTool methods throw when given one.
 */
using City.Common.Bms;

namespace City.Common.Bms
{
    public class WGS84Off : Param
    {
    }
}
