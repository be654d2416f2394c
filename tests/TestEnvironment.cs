using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using GISRENDERLib;
using TileServer;
using Xunit;

// The tests share the settings file, the tile cache beside the test assembly and static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace City.Common.Bms.Tests
{
    /// <summary>
    /// What the tests share: the tile-service stand-in on a free port, the settings file that the
    /// layer reads beside the test assembly, and drawing onto the stand-in display.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly TileHttpServer Server;

        static TestEnvironment()
        {
            // Under Mono each tile request's timeout wait holds a pool thread.
            ThreadPool.SetMinThreads(64, 64);
            Server = new TileHttpServer(0);
        }

        /// <summary>
        /// Writes the settings file with the stand-in as proxy and the given elements, and empties
        /// the tile cache.
        /// </summary>
        public static void WriteConfig(string elements = "")
        {
            File.WriteAllText(Config.ConfigFilePath, "<GoogleMapConfig><ProxyURL>" + Server.ProxyUrl + "</ProxyURL>"
                + elements + "</GoogleMapConfig>");
            Config.ClearTileBuffer(TileType.AnyMap);
        }

        public static void DeleteConfig()
        {
            File.Delete(Config.ConfigFilePath);
            Config.ClearTileBuffer(TileType.AnyMap);
        }

        /// <summary>
        /// Draws the layer onto a new stand-in display that shows the given extent.
        /// </summary>
        public static BitmapDisplay Draw(TileLayer layer, DeviceType deviceType, Envelope extent, int width = 400, int height = 300, bool withDC = true)
        {
            BitmapDisplay display = new BitmapDisplay(deviceType, width, height, withDC);
            display.ZoomTo(extent);
            layer.Draw(display);
            return display;
        }

        /// <summary>
        /// The extent of one tile, shrunk so that no neighbouring tile is requested.
        /// </summary>
        public static Envelope InsideTile(TileMeta meta, int level, int row, int col)
        {
            Envelope rect = meta.GetTileRect(level, row, col);
            double margin = (rect.XMax - rect.XMin) / 10;
            return new Envelope { XMin = rect.XMin + margin, XMax = rect.XMax - margin, YMin = rect.YMin + margin, YMax = rect.YMax - margin };
        }

        public static byte[] SolidPng(Color color, int size)
        {
            using (Bitmap bitmap = new Bitmap(size, size))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (MemoryStream png = new MemoryStream())
            {
                graphics.Clear(color);
                bitmap.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }
    }
}
