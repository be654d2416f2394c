namespace City.Common.Bms
{
	/// <summary>
	/// [坐标]坐标类型枚举
	/// 
	/// 1. 瓦片坐标       米
	/// 2. 经纬度坐标     弧度(-pi ~ pi)  DMS度分秒 
	/// 3. 高斯坐标       米
	/// </summary>
	public enum CoordType
	{
		/// <summary>
		/// 瓦片坐标
		/// </summary>
		Original = 1,
		/// <summary>
		/// 经纬度坐标
		/// </summary>
		GeoCoord = 2,
		/// <summary>
		/// 高斯坐标
		/// </summary>
		GaussCoord = 3,
		/// <summary>
		/// 用户自定义坐标系
		/// </summary>
		UserDefineCoord = 4,
		/// <summary>
		/// 国际坐标系
		/// </summary>
		Param74Coord = 5
	}

	/// <summary>
	/// [坐标]椭球体类型枚举
	/// </summary>
	public enum EllipseType
	{
		/// <summary>
		/// 椭球参数未知
		/// </summary>
		Unkonwn = -1,
		/// <summary>
		/// 北京54
		/// </summary>
		BeiJing54 = 0,
		/// <summary>
		/// 西安80
		/// </summary>
		XiAn80 = 1,
		/// <summary>
		/// 世界大地坐标84
		/// </summary>
		WGS84 = 2,
		/// <summary>
		/// 中国大地坐标系2000
		/// </summary>
		CGCS2000 = 3,
		/// <summary>
		/// 谷歌地球
		/// </summary>
		GoogleEarth = 4,
	}
}
