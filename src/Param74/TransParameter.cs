/*
 * Plain data holders for a coordinate conversion setup, plus an abstract converter. TransParameter
 * groups the ellipsoid and projection settings with one four-parameter and one seven-parameter
 * set. CoorTransBase carries such a TransParameter and declares a forward conversion from
 * latitude/longitude to Gauss north/east and the reverse. No property validates or derives
 * anything; each one only reads or writes its backing field.
 */
namespace City.Common.Bms.Param74
{
  /// <summary>
  /// 参考椭球参数
  /// </summary>
  public class TransParameter
  {
    int m_ellipseType; 				    //参考椭球类型
    double m_middleLine; 			    //中央子午线
    int m_transType;				      //转换方式
    /// <summary>
    /// Stored as an int flag; nothing here gives meaning to particular values.
    /// </summary>
    int m_rev;					          //是否逆转换
    /// <summary>
    /// Both parameter sets are reference types that stay null until a caller assigns them, because
    /// nothing here constructs them.
    /// </summary>
    FourParam m_four_param;
    SevenParam m_seven_param;
    
    public int ellipseType { get { return m_ellipseType; } set { m_ellipseType = value; } }
    public double middleLine { get { return m_middleLine; } set { m_middleLine = value; } }
    public int transType { get { return m_transType; } set { m_transType = value; } }
    public int rev { get { return m_rev; } set { m_rev = value; } }
    public FourParam four_param { get { return m_four_param; } set { m_four_param = value; } }
    public SevenParam seven_param { get { return m_seven_param; } set { m_seven_param = value; } }
  }
  #region 转换参数
  //四参数转换
  public class FourParam 
  {                	                 
    double m_x_off;             //X 方向平移量
    double m_y_off;             //Y 方向平移量
    double m_angle;	            //旋转角度
    /// <summary>
    /// The scale is stored exactly as given, with no check or normalisation.
    /// </summary>
    double m_m;		              //尺度
    public double x_off { get { return m_x_off; } set { m_x_off = value; } }
    public double y_off { get { return m_y_off; } set { m_y_off = value; } }
    public double angle {get { return m_angle; } set { m_angle = value; } }
    public double m { get { return m_m; } set { m_m = value; } }
  }
  //七参数转换
  public class SevenParam
  {
    /// <summary>
    /// Three translations, three rotations and one scale, the three-dimensional counterpart of
    /// FourParam; this class fixes neither units nor the sign convention of the rotations.
    /// </summary>
    double m_x_off;             //X 方向平移量
    double m_y_off;             //Y 方向平移量
    double m_z_off;             //Z 方向平移量
    double m_x_angle;	          //X 方向旋转角度
    double m_y_angle;	          //Y 方向旋转角度
    double m_z_angle;	          //Z 方向旋转角度
    double m_m;		              //尺度
    public double x_off { get { return m_x_off; } set { m_x_off = value; } }
    public double y_off { get { return m_y_off; } set { m_y_off = value; } }
    public double z_off { get { return m_z_off; } set { m_z_off = value; } }
    public double x_angle { get { return m_x_angle; } set { m_x_angle = value; } }
    public double y_angle { get { return m_y_angle; } set { m_y_angle = value; } }
    public double z_angle { get { return m_z_angle; } set { m_z_angle = value; } }
    public double m { get { return m_m; } set { m_m = value; } }
  }
  #endregion

  ///** 向43坐标转换的类的虚基类 */
  public abstract class CoorTransBase
  {
    /// <summary> 坐标转换参数</summary>
    public TransParameter transParam;

    ///* 地理坐标转高斯坐标 B:纬度 L:经度 x:大地北坐标  y:大地东坐标 */
    public abstract void Trans(double B, double L, out double x, out double y);

    ///* 高斯坐标转地理坐标 x:大地北坐标  y:大地东坐标 B:纬度 L:经度 */
    public abstract void RevTrans(double x, double y, out double B, out double L);
  }
}
