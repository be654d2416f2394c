namespace City.Common.Bms
{
	/// <summary>
	/// 瓦片绘制状态枚举
	/// </summary>
	public enum TileDrawingState
	{
		/// <summary>
		/// 请求中
		/// </summary>
		Requesting = 0,
		/// <summary>
		/// 已就绪
		/// </summary>
		Ready = 1,
		/// <summary>
		/// 失败
		/// </summary>
		Failed = 2,
		/// <summary>
		/// 已绘制
		/// </summary>
		Drawn = 3,
	}

	/// <summary>
	/// 瓦片获取失败事件委托
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="e"></param>
	public delegate void TileFailedHandler(object sender, TileEventHandlerArgs e);

	/// <summary>
	/// 瓦片就绪事件委托
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="e"></param>
	public delegate void TileReadyHandler(object sender, TileEventHandlerArgs e);

	/// <summary>
	/// 瓦片请求状态枚举
	/// </summary>
	public enum TileRequestState
	{
		/// <summary>
		/// 未就绪
		/// </summary>
		NotReady = 1,
		/// <summary>
		/// 已就绪
		/// </summary>
		Ready = 2,
		/// <summary>
		/// 失败
		/// </summary>
		Failed = 3,
	}

	/// <summary>
	/// 瓦片存储方式枚举
	/// </summary>
	public enum TileStoreType
	{
		/// <summary>
		/// 内存存储
		/// </summary>
		MemoryStore = 1,
		/// <summary>
		/// 文件存储
		/// </summary>
		FileStore = 2,
		/// <summary>
		/// 位图存储
		/// </summary>
		BitmapStore = 3,
	}

	/// <summary>
	/// 瓦片类型枚举
	/// </summary>
	public enum TileType
	{
		/// <summary>
		/// 谷歌地图
		/// </summary>
		GoogleMap = 256,
		/// <summary>
		/// 百度地图
		/// </summary>
		BaiduMap = 512,
		/// <summary>
		/// 天地图
		/// </summary>
		Tianditu = 1024,
		/// <summary>
		/// 高德地图
		/// </summary>
		AMap = 2048,
		/// <summary>
		/// 任意地图
		/// </summary>
		AnyMap = 3840,
		/// <summary>
		/// 谷歌矢量图
		/// </summary>
		GoogleVector = 257,
		/// <summary>
		/// 谷歌卫星图
		/// </summary>
		GoogleSatellite = 258,
		/// <summary>
		/// 谷歌路网标注
		/// </summary>
		GoogleRoadName = 259,
		/// <summary>
		/// 百度矢量图
		/// </summary>
		BaiduVector = 513,
		/// <summary>
		/// 百度卫星图
		/// </summary>
		BaiduSatellite = 514,
		/// <summary>
		/// 百度路网标注
		/// </summary>
		BaiduRoadName = 515,
		/// <summary>
		/// 天地图矢量图
		/// </summary>
		TiandituVector = 1025,
		/// <summary>
		/// 天地图矢量标注
		/// </summary>
		TiandituVectorLabel = 1026,
		/// <summary>
		/// 天地图卫星图
		/// </summary>
		TiandituSatellite = 1027,
		/// <summary>
		/// 天地图卫星标注
		/// </summary>
		TiandituSatelliteLabel = 1028,
		/// <summary>
		/// 高德矢量图
		/// </summary>
		AMapVector = 2049,
		/// <summary>
		/// 高德卫星图
		/// </summary>
		AMapSatellite = 2050,
		/// <summary>
		/// 高德路网标注
		/// </summary>
		AMapRoadName = 2051,
		/// <summary>
		/// 矢量图
		/// </summary>
		VectorMap = 257,
		/// <summary>
		/// 卫星图
		/// </summary>
		SatelliteImage = 258,
		/// <summary>
		/// 路网标注
		/// </summary>
		RoadNameData = 259,
	}
}
