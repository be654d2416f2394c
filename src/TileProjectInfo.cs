namespace City.Common.Bms {
    /// <summary>
    /// 瓦片投影信息
    /// </summary>
    public class TileProjectInfo {
        /// <summary>
        /// 所属级别
        /// </summary>
        public int Level;
        /// <summary>
        /// 瓦片行号
        /// </summary>
        public int X;
        /// <summary>
        /// 瓦片列号
        /// </summary>
        public int Y;
        /// <summary>
        /// 比例尺
        /// </summary>
        public double Scale;
        /// <summary>
        /// 瓦片图像
        /// </summary>
        public System.Drawing.Image Original;
        /// <summary>
        /// 矩形左下角投影网格坐标X
        /// </summary>
        public double wxMin;
        /// <summary>
        /// 矩形右上角投影网格坐标X
        /// </summary>
        public double wxMax;
        /// <summary>
        /// 矩形左下角投影网格坐标Y
        /// </summary>
        public double wyMin;
        /// <summary>
        /// 矩形右上角投影网格坐标Y
        /// </summary>
        public double wyMax;
        /// <summary>
        /// 变换后的瓦片
        /// </summary>
        public System.Drawing.Image Project;
        /// <summary>
        /// 变换后的左上角坐标X(大地)
        /// </summary>
        public double XMin;
        /// <summary>
        /// 变换后的右下角坐标X(大地)
        /// </summary>
        public double XMax;
        /// <summary>
        /// 变换后的左上角坐标Y(大地)
        /// </summary>
        public double YMin;
        /// <summary>
        /// 变换后的右下角坐标Y(大地)
        /// </summary>
        public double YMax;

        /// <summary>
        /// All fields start at their defaults; the caller fills them, including both images.
        /// </summary>
        public TileProjectInfo() {
        }
    }
}
