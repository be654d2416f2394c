using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace City.Common.Bms
{
    /// <summary>
    /// Reprojects a tile from the tile service's coordinates into a projected system.
    /// </summary>
    public class TileProject
    {
        /// <summary>
        /// Maps a point from one system to another.
        /// </summary>
        internal delegate void PointMapping(double x, double y, out double mx, out double my);

        /// <summary>
        /// Output pixels between two points at which the inverse mapping is computed exactly;
        /// the source position of the pixels between them is interpolated.
        /// </summary>
        private const int GridStep = 16;
        /// <summary>
        /// Points taken on each tile edge to find the bounds of the reprojected tile.
        /// </summary>
        private const int EdgePoints = 8;

        private readonly CoordTrans _coordTrans;

        /// <summary>
        /// The coordinate transform reaches the tile service's coordinates itself, so tileMeta is
        /// not kept.
        /// </summary>
        public TileProject(TileMeta tileMeta, CoordTrans coordTrans)
        {
            _coordTrans = coordTrans;
        }

        /// <summary>
        /// Sets XMin..YMax to the projected bounds of the tile wxMin..wyMax.
        /// </summary>
        public void CalcRect(ref TileProjectInfo tpi)
        {
            CalcBounds(tpi, _coordTrans.TileToGauss);
        }

        /// <summary>
        /// Resamples Original into Project over the projected bounds of the tile.
        /// </summary>
        public void SamplingQuick(ref TileProjectInfo tpi)
        {
            CalcRect(ref tpi);
            tpi.Project = Resample(tpi, _coordTrans.GaussToTile);
        }

        /// <summary>
        /// Tile units per projected unit over the given projected rectangle.
        /// </summary>
        public double CalcResolutionFactor(double xMin, double yMin, double xMax, double yMax)
        {
            double x1, y1, x2, y2, x3, y3;
            _coordTrans.GaussToTile(xMin, yMin, out x1, out y1);
            _coordTrans.GaussToTile(xMax, yMin, out x2, out y2);
            _coordTrans.GaussToTile(xMin, yMax, out x3, out y3);
            double width = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
            double height = Math.Sqrt((x3 - x1) * (x3 - x1) + (y3 - y1) * (y3 - y1));
            return Math.Sqrt(width * height / ((xMax - xMin) * (yMax - yMin)));
        }

        internal static void CalcBounds(TileProjectInfo tpi, PointMapping forward)
        {
            tpi.XMin = tpi.YMin = double.MaxValue;
            tpi.XMax = tpi.YMax = double.MinValue;
            for (int i = 0; i <= EdgePoints; i++)
            {
                double wx = tpi.wxMin + (tpi.wxMax - tpi.wxMin) * i / EdgePoints;
                double wy = tpi.wyMin + (tpi.wyMax - tpi.wyMin) * i / EdgePoints;
                Extend(tpi, forward, wx, tpi.wyMin);
                Extend(tpi, forward, wx, tpi.wyMax);
                Extend(tpi, forward, tpi.wxMin, wy);
                Extend(tpi, forward, tpi.wxMax, wy);
            }
        }

        private static void Extend(TileProjectInfo tpi, PointMapping forward, double wx, double wy)
        {
            double x, y;
            forward(wx, wy, out x, out y);
            tpi.XMin = Math.Min(tpi.XMin, x);
            tpi.XMax = Math.Max(tpi.XMax, x);
            tpi.YMin = Math.Min(tpi.YMin, y);
            tpi.YMax = Math.Max(tpi.YMax, y);
        }

        /// <summary>
        /// Builds an image of the source's size over XMin..YMax: each pixel takes the source pixel
        /// that the inverse mapping gives, and stays transparent where that lies outside the tile.
        /// </summary>
        internal static Bitmap Resample(TileProjectInfo tpi, PointMapping inverse)
        {
            int width = tpi.Original.Width, height = tpi.Original.Height;
            int cols = (width + GridStep - 1) / GridStep, rows = (height + GridStep - 1) / GridStep;

            // Source pixel positions at the grid points, which lie on pixel edges.
            double[,] sourceX = new double[cols + 1, rows + 1], sourceY = new double[cols + 1, rows + 1];
            for (int i = 0; i <= cols; i++)
            {
                for (int j = 0; j <= rows; j++)
                {
                    double wx, wy;
                    inverse(tpi.XMin + (tpi.XMax - tpi.XMin) * Math.Min(i * GridStep, width) / width,
                            tpi.YMax - (tpi.YMax - tpi.YMin) * Math.Min(j * GridStep, height) / height, out wx, out wy);
                    sourceX[i, j] = (wx - tpi.wxMin) / (tpi.wxMax - tpi.wxMin) * width;
                    sourceY[i, j] = (tpi.wyMax - wy) / (tpi.wyMax - tpi.wyMin) * height;
                }
            }

            Bitmap project = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (LockBitmap source = new LockBitmap((Bitmap)tpi.Original))
            using (PointBitmap target = new PointBitmap(project))
            {
                for (int y = 0; y < height; y++)
                {
                    int j = y / GridStep;
                    double v = (y + 0.5 - j * GridStep) / (Math.Min((j + 1) * GridStep, height) - j * GridStep);
                    for (int x = 0; x < width; x++)
                    {
                        int i = x / GridStep;
                        double u = (x + 0.5 - i * GridStep) / (Math.Min((i + 1) * GridStep, width) - i * GridStep);
                        int sx = (int)Math.Floor(Interpolate(sourceX, i, j, u, v));
                        int sy = (int)Math.Floor(Interpolate(sourceY, i, j, u, v));
                        if (sx >= 0 && sx < width && sy >= 0 && sy < height)
                            target.SetPixel(x, y, source.GetPixel(sx, sy));
                    }
                }
            }
            return project;
        }

        private static double Interpolate(double[,] grid, int i, int j, double u, double v)
        {
            return (grid[i, j] * (1 - u) + grid[i + 1, j] * u) * (1 - v) + (grid[i, j + 1] * (1 - u) + grid[i + 1, j + 1] * u) * v;
        }
    }
}
