namespace City.Common.Bms
{
	/// <summary>
	/// 坐标转换通用接口
	/// </summary>
	public interface CoordTrans 
	{
		/// <summary>
		/// 经纬度 转 高斯
		/// </summary>
		/// <param name="lon">经度值(Wgs坐标 弧度值)</param>
		/// <param name="lat">纬度值(Wgs坐标 弧度值)</param>
		/// <param name="gx">高斯X坐标(米)</param>
		/// <param name="gy">高斯Y坐标(米)</param>
		void WgsToGauss(double lon, double lat, out double gx, out double gy);
		
		/// <summary>
		/// 高斯 转 经纬度
		/// </summary>
		/// <param name="gx">高斯X坐标(米)</param>
		/// <param name="gy">高斯Y坐标(米)</param>
		/// <param name="lon">经度值(Wgs坐标 弧度值)</param>
		/// <param name="lat">纬度值(Wgs坐标 弧度值)</param>
		void GaussToWgs(double gx, double gy, out double lon, out double lat);
		
		/// <summary>
		/// 瓦片 转 高斯
		/// </summary>
		/// <param name="wx">瓦片x坐标</param>
		/// <param name="wy">瓦片y坐标</param>
		/// <param name="gx">高斯X坐标(米)</param>
		/// <param name="gy">高斯Y坐标(米)</param>
		void TileToGauss(double wx, double wy, out double gx, out double gy);
		
		/// <summary>
		/// 高斯 转 瓦片
		/// </summary>
		/// <param name="gx">高斯X坐标(米)</param>
		/// <param name="gy">高斯Y坐标(米)</param>
		/// <param name="wx">瓦片x坐标</param>
		/// <param name="wy">瓦片y坐标</param>
		void GaussToTile(double gx, double gy, out double wx, out double wy);

		/// <summary>
		/// 中央经线属性(弧度值)
		/// </summary>
		double MiddleLine { get; }
	}
}
