using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GISRENDERLib;
using TileServer;
using Xunit;

// The tests share the settings file, the tile cache beside the test assembly and static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace City.Common.Bms.Tests
{
    /// <summary>
    /// What the tests share: the tile-service stand-in on a free port, the settings file that the
    /// layer reads beside the test assembly, drawing onto the stand-in display, and closing the
    /// message boxes that the code shows.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly TileHttpServer Server;
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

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

        public static void WriteTransParams(int transType, double middleLine)
        {
            File.WriteAllText(Path.Combine(Folder, "trans_params.json"), "{ \"ellipseType\": 2, \"middleLine\": " + middleLine
                + ", \"transType\": " + transType + ", \"rev\": 0,"
                + " \"four_param\": { \"x_off\": 1000, \"y_off\": -2000, \"angle\": 10, \"m\": 0.00001 },"
                + " \"seven_param\": { \"x_off\": -100, \"y_off\": 50, \"z_off\": 80, \"x_angle\": 1.5, \"y_angle\": -2.0, \"z_angle\": 3.0, \"m\": 0.000005 } }");
            Param74.CoorTrans.ReLoad();
        }

        /// <summary>
        /// Draws the layer onto a new stand-in display that shows the given extent.
        /// </summary>
        public static BitmapDisplay Draw(TileLayer layer, DeviceType deviceType, Envelope extent, int width = 400, int height = 300, bool withDC = true)
        {
            BitmapDisplay display = new BitmapDisplay(deviceType, width, height, withDC);
            display.ZoomTo(extent);
            Draw(layer, display);
            return display;
        }

        /// <summary>
        /// Draws on a thread of its own, as the renderer does, not on a pool thread of the test
        /// runner: under Mono the tile requests wait on the pool. A draw that does not end within
        /// a minute fails the test.
        /// </summary>
        public static void Draw(TileLayer layer, BitmapDisplay display)
        {
            Thread thread = new Thread(() => layer.Draw(display)) { IsBackground = true };
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromMinutes(1)), "The draw did not end");
        }

        /// <summary>
        /// The map extent of a square of 2 x halfDegrees around a longitude/latitude.
        /// </summary>
        public static Envelope Around(TileLayer layer, double lon, double lat, double halfDegrees = 0.1)
        {
            PointD lowerLeft = layer.LbToXy(new PointD(lon - halfDegrees, lat - halfDegrees));
            PointD upperRight = layer.LbToXy(new PointD(lon + halfDegrees, lat + halfDegrees));
            return new Envelope { XMin = lowerLeft.X, YMin = lowerLeft.Y, XMax = upperRight.X, YMax = upperRight.Y };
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

        /// <summary>
        /// Asserts that the pixel shows the colour of the served tile that holds the place under it,
        /// at whichever level the layer chose.
        /// </summary>
        public static void AssertShowsServedTile(BitmapDisplay display, TileLayer layer, int x, int y)
        {
            Color pixel = display.Bitmap.GetPixel(x, y);
            double mapX = 0, mapY = 0, wx, wy;
            display.DisplayTransformation.DpToLp(x, display.Bitmap.Height - 1 - y, ref mapX, ref mapY);
            PointD lb = layer.XyToLb(new PointD(mapX, mapY));
            TileMeta meta = layer.TileMeta;
            meta.FromWgs(lb.X, lb.Y, out wx, out wy);
            for (int level = 0; level < meta.LodCount; level++)
            {
                double size = meta.Resolutions[level] * meta.TileSize;
                int col = (int)Math.Floor((wx - meta.XOrigin) / size);
                int row = (int)Math.Floor((meta.YReverse ? wy - meta.YOrigin : meta.YOrigin - wy) / size);
                if (pixel == TileHttpServer.TileColor(col, row, level))
                    return;
            }
            Assert.Fail("The pixel " + pixel + " at " + x + ", " + y + " is from no served tile at that place");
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

        /// <summary>
        /// Runs the action and closes every message box that it shows; returns their texts.
        /// </summary>
        public static List<string> CloseMessageBoxes(Action action)
        {
            List<string> texts = new List<string>();
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
                    {
                        texts.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                        form.Close();
                    }
                };
                timer.Start();
                action();
            }
            return texts;
        }
    }
}
