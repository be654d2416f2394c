/*
 * Builds tile cache file paths, loads and saves tiles at those paths without throwing, and
 * provides plane-geometry helpers for line distance, angle and intersection. The cache reads and
 * both writers all depend on GetTileCachePath, so changing its naming scheme leaves existing
 * cached files unreachable.
 */
using System;
using System.Drawing;
using System.IO;

namespace City.Common.Bms
{
  /// <summary>
  /// 切片公共类
  /// </summary>
  public class TileHelper
  {
    public static readonly double PI = Math.Atan2(0, -1); //圆周率

    /// <summary>
    /// 切片的缓存路径
    /// </summary>
    /// <param name="tri"></param>
    /// <returns></returns>
    public static string GetTileCachePath(TileRequestInfo tri, CoordType coordType)
    {      
      TileType tileType = tri.TileType;
      int level = tri.Level;
      int row = tri.Row;
      int col = tri.Col;
      double scale = tri.Scale;
      
      // The layout is buffer root for the tile type, then level, row and column; for example,
      // level 12, row 345, col 678 gives .../12/345/678 before the suffix.
      string path = Config.GetTileBufferPath(tileType);
      path = Path.Combine(path, level.ToString());
      path = Path.Combine(path, row.ToString());
      string fileName = Path.Combine(path, col.ToString());

      string cType = "";
      switch (coordType)
      {
        case CoordType.GeoCoord://地理坐标
          cType = "_geo";
          break;
        case CoordType.GaussCoord://高斯坐标
          cType = "_gauss";
          break;
        case CoordType.UserDefineCoord://办公坐标
          cType = "_local";
          break;
        case CoordType.Param74Coord://74坐标
          cType = "_param74";
          break;
      }

      if (scale != 1) cType = String.Format("@{0}x", scale) + cType;
      fileName = fileName + cType + ".png";
      return fileName;
    }

    /// <summary>
    /// 查找缓存
    /// </summary>
    /// <param name="tri"></param>
    /// <param name="coordType"></param>
    /// <returns></returns>
    public static Image LoadCache(TileRequestInfo tri, CoordType coordType)
    {
      string path = GetTileCachePath(tri, coordType);
      // A missing file and an unreadable image both return null, so callers cannot tell a cache
      // miss from a damaged file.
      if (!System.IO.File.Exists(path)) return null;
      try
      {
        // The image reads from its stream for as long as it lives, so the file is read into a
        // stream that stays open with it.
        return Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// 缓存切片
    /// </summary>
    /// <param name="bitmap"></param>
    /// <param name="tile"></param>
    public static void CacheTile(Image bitmap, TileRequestInfo tile, CoordType coordType)
    {
      string filePath = GetTileCachePath(tile, coordType);
      string dirPath = System.IO.Path.GetDirectoryName(filePath);
      try
      {
        // The directory is created on demand, and any failure inside this block is swallowed, so
        // caching is best-effort.
        if (!System.IO.Directory.Exists(dirPath))
              System.IO.Directory.CreateDirectory(dirPath);
        using (FileStream stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
          bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
      }
      catch
      {
      }
    }

    /// <summary>
    /// 缓存切片
    /// </summary>
    /// <param name="bytes"></param>
    /// <param name="tile"></param>
    public static void CacheTile(byte[] bytes, TileRequestInfo tile, CoordType coordType)
    {
      string filePath = GetTileCachePath(tile, coordType);
      string dirPath = Path.GetDirectoryName(filePath);
      try
      {
        // Uses the same path rules as the Image overload, but the bytes are written as received,
        // so they are stored under a .png name whatever their format.
        if (!Directory.Exists(dirPath))
              Directory.CreateDirectory(dirPath);
        using (System.IO.FileStream stream
                  = new System.IO.FileStream(filePath, FileMode.Create, FileAccess.Write))
        {
          stream.Write(bytes, 0, bytes.Length);
        }

      }
      catch
      {
      }
    }

    /// <summary>
    /// 点到直线距离
    /// </summary>
    /// <param name="ptLine1"></param>
    /// <param name="ptLine2"></param>
    /// <param name="ptPoint"></param>
    /// <returns></returns>
    public static double CalcDistance(PointD ptLine1, PointD ptLine2, PointD ptPoint)
    {
      // A vertical line reduces to horizontal distance; for example, line x=3 and point (7, 1)
      // give 4.
      if (ptLine1.X == ptLine2.X)
        return Math.Abs(ptPoint.X - ptLine1.X);
      else
      {
        // Otherwise the line is y = A·x + B and the distance is |A·x0 − y0 + B| / √(A²+1). For
        // example, a line through (0,0) and (1,1) with point (1,0) gives A=1, B=0 and a result of
        // 1/√2.
        double A = (ptLine2.Y - ptLine1.Y) / (ptLine2.X - ptLine1.X);
        double B = (ptLine2.X * ptLine1.Y - ptLine1.X * ptLine2.Y) / (ptLine2.X - ptLine1.X);
        return Math.Abs(A * ptPoint.X - ptPoint.Y + B) / Math.Sqrt(A * A + 1);
      }
    }

    /// <summary>
    /// 夹角计算
    /// </summary>
    /// <returns></returns>
    public static double CalcAngle(PointD ptLine11, PointD ptLine12, PointD ptLine21, PointD ptLine22)
    {
      /* 计算斜率得到角度 */
      double dblAngle1 = Math.Atan((ptLine12.Y - ptLine11.Y) / (ptLine12.X - ptLine11.X));
      double dblAngle2 = Math.Atan((ptLine22.Y - ptLine21.Y) / (ptLine22.X - ptLine21.X));

      /* 返回两条直线的夹角,范围在[-Pi/2, Pi/2] */
      double dblAngle = dblAngle2 - dblAngle1;
      // The difference lies in (−π, π), and one fold by π brings it into [−π/2, π/2]; for example,
      // 0.8π becomes −0.2π.
      if (dblAngle > 0 && dblAngle > PI / 2)
        dblAngle -= PI;
      else if (dblAngle < 0 && dblAngle < -PI / 2)
        dblAngle += PI;
      return dblAngle;
    }

    /// <summary>
    /// 角度规范化
    /// </summary>
    /// <param name="angle"></param>
    /// <returns></returns>
    public static double NormalizeAngle(double angle)
    {
      if (angle > 0 && angle > PI / 2)
        angle -= PI;
      else if (angle < 0 && angle < -PI / 2)
        angle += PI;
      return angle;
    }

    public static PointD CalcIntersection(PointD ptLine11, PointD ptLine12, PointD ptLine21, PointD ptLine22)
    {
      double A1 = 0, B1 = 0;
      int flag = 0;
      // Bit 1 of flag marks the first line as non-vertical with slope A1, and bit 2 does the same
      // for the second line with slope B1.
      if (ptLine11.X != ptLine12.X)
      {
        A1 = (ptLine12.Y - ptLine11.Y) / (ptLine12.X - ptLine11.X);
        flag |= 1;
      }
      if (ptLine21.X != ptLine22.X)
      {
        B1 = (ptLine22.Y - ptLine21.Y) / (ptLine22.X - ptLine21.X);
        flag |= 2;
      }
      double tmpx, tmpy;
      switch (flag)
      {
        // Two vertical lines, like equal slopes below, return (0, 0), the same value as a real
        // crossing at the origin.
        case 0: /* 两条都是垂线，直接判断是不是同一条直线 */
          if (ptLine11.X == ptLine21.X)
          {
            return new PointD(0, 0);
          }
          else
          { /* 平行线返回原点 */
            return new PointD(0, 0);
          }
        case 1: /* 第一个不是垂线 */
          tmpx = ptLine21.X; /* 第二条是垂线,直接计算 */
          tmpy = (ptLine11.X - tmpx) * (-A1) + ptLine11.Y;
          return new PointD(tmpx, tmpy);
        case 2: /* 第二个不是垂线 */
          tmpx = ptLine11.X; /* 第一条是垂线,直接计算 */
          tmpy = (ptLine21.X - tmpx) * (-B1) + ptLine21.Y;
          return new PointD(tmpx, tmpy);
        case 3: /* 两个都不是垂线 */
          if (A1 == B1)
          {
            return new PointD(0, 0);
          }
          // Solves y11 + A1(x − x11) = y21 + B1(x − x21) for x; for example, y = x and y = −x + 2
          // meet at (1, 1).
          tmpx = (A1 * ptLine11.X - B1 * ptLine21.X - ptLine11.Y + ptLine21.Y) / (A1 - B1);
          tmpy = A1 * tmpx - A1 * ptLine11.X + ptLine11.Y;
          return new PointD(tmpx, tmpy);
        default:
          return new PointD(0, 0);
      }
    }
  }
}
