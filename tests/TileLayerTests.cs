/*
 * Exercises TileLayer end to end: it recognises layers from their URLs, draws onto window,
 * printer, bitmap and raster-file displays, caches tiles, reprojects through each coordinate type
 * and converts coordinates both ways. It also covers refused, unanswered and cached tiles and
 * missing or odd settings. Nearly every test starts by rewriting the settings file through
 * TestEnvironment.WriteConfig, which also empties the tile cache, so no test depends on tiles or
 * settings left by another. Drawn pixels are checked with TestEnvironment.AssertShowsServedTile,
 * which accepts the colour TileHttpServer.TileColor gives the tile under that pixel at any level.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using GISRENDERLib;
using TileServer;
using Xunit;

namespace City.Common.Bms.Tests
{
    public class TileLayerTests
    {
        /// <summary>
        /// The place that most drawn extents are centred on.
        /// </summary>
        private const double Lon = 116.4, Lat = 39.9;
        /// <summary>
        /// Win32 key-down message, posted with a virtual-key code as wParam.
        /// </summary>
        private const uint WM_KEYDOWN = 0x0100;

        /// <summary>
        /// With a zero window handle, Win32 posts the message to the calling thread's own queue.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint message, UIntPtr wParam, IntPtr lParam);

        /// <summary>
        /// With flags 1 (PM_REMOVE), each call takes one message off the queue, so looping until it
        /// returns false empties it; the byte array only receives the message.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern bool PeekMessage(byte[] msg, IntPtr hWnd, uint msgFilterMin, uint msgFilterMax, int flags);

        /// <summary>
        /// Each published URL of the two services must map back to its tile type, and a template
        /// from neither service is refused with ArgumentException.
        /// </summary>
        [Fact]
        public void OpensGoogleAndBaiduLayersFromTheirUrls()
        {
            TestEnvironment.WriteConfig();
            Assert.Equal(TileType.GoogleSatellite, new TileLayer(GoogleMeta.SatelliteUrl).TileType);
            Assert.Equal(TileType.GoogleRoadName, new TileLayer(GoogleMeta.RoadNameUrl).TileType);
            Assert.Equal(TileType.BaiduSatellite, new TileLayer(BaiduMeta.SatelliteUrl).TileType);
            Assert.Equal(TileType.BaiduRoadName, new TileLayer(BaiduMeta.RoadNameUrl).TileType);

            TileLayer layer = new TileLayer(BaiduMeta.VectorUrl);
            Assert.Equal(TileType.BaiduVector, layer.TileType);
            Assert.Equal("百度矢量地图", layer.LayerName);
            Assert.IsType<BaiduMeta>(layer.TileMeta);
            Assert.Equal(TestEnvironment.Server.ProxyUrl, layer.Config.Current.ProxyUrl);

            // A layer rebuilt from Url keeps the scheme, so the scheme name travels inside the
            // URL.
            layer.ConfigScheme = "s1";
            TileLayer copy = new TileLayer(layer.Url);
            Assert.Equal(layer.Url, copy.Url);
            Assert.Equal("s1", copy.ConfigScheme);

            Assert.Throws<ArgumentException>(() => new TileLayer("http://tiles.example.com/{z}/{x}/{y}.png"));
        }

        [Fact]
        public void DrawsServedTilesOntoAWindowAndCachesThem()
        {
            TestEnvironment.WriteConfig();
            TileLayer layer = new TileLayer(GoogleMeta.VectorUrl);
            using (BitmapDisplay display = new BitmapDisplay(DeviceType.WINDOW, 400, 300))
            {
                int refreshes = 0;
                // MiddleDrawn must fire at least once during a window draw.
                display.MiddleDrawn += (sender, e) => refreshes++;
                display.ZoomTo(TestEnvironment.Around(layer, Lon, Lat));
                TestEnvironment.Draw(layer, display);

                // (200, 150) is the centre of the 400 x 300 display.
                TestEnvironment.AssertShowsServedTile(display, layer, 200, 150);
                Assert.True(refreshes > 0);
                Assert.False(layer.LastDrawCanceled);
            }
            // Checked after the display is disposed: the tiles must have been written under the
            // GoogleVector cache folder with names ending in @2x.png.
            Assert.NotEmpty(Directory.GetFiles(Config.GetTileBufferPath(TileType.GoogleVector), "*@2x.png", SearchOption.AllDirectories));
        }

        [Fact]
        public void WindowRedrawsOnlyTheInvalidatedRectangles()
        {
            TestEnvironment.WriteConfig();
            TileLayer layer = new TileLayer(GoogleMeta.VectorUrl);
            using (BitmapDisplay display = new BitmapDisplay(DeviceType.WINDOW, 400, 300))
            {
                display.ZoomTo(TestEnvironment.Around(layer, Lon, Lat));
                // Only the right half, display x from 200 to 400, is invalidated; the second,
                // empty envelope is passed as it stands.
                display.SetInvalidateRect(new Envelope { XMin = 200, YMin = 0, XMax = 400, YMax = 300 }, new Envelope());
                TestEnvironment.Draw(layer, display);

                TestEnvironment.AssertShowsServedTile(display, layer, 300, 150);
                // A pixel in the left half keeps alpha 0, so nothing was painted outside the
                // invalidated rectangle.
                Assert.Equal(0, display.Bitmap.GetPixel(100, 150).A);
            }
        }

        [Fact]
        public void EscapeBehindAnotherKeyStopsTheWindowDraw()
        {
            TestEnvironment.WriteConfig();
            TileLayer layer = new TileLayer(GoogleMeta.VectorUrl);
            // Escape is queued behind an ordinary key, and the draw must still stop.
            PostMessage(IntPtr.Zero, WM_KEYDOWN, (UIntPtr)(uint)Keys.A, IntPtr.Zero);
            PostMessage(IntPtr.Zero, WM_KEYDOWN, (UIntPtr)(uint)Keys.Escape, IntPtr.Zero);
            try
            {
                // The display is disposed at once, because only the cancel flag matters here.
                TestEnvironment.Draw(layer, DeviceType.WINDOW, TestEnvironment.Around(layer, Lon, Lat)).Dispose();
                Assert.True(layer.LastDrawCanceled);
            }
            finally
            {
                // Empties the queue: the key that stops the drawing stays queued.
                while (PeekMessage(new byte[64], IntPtr.Zero, 0, 0, 1))
                {
                }
            }
        }

        [Fact]
        public void DrawsOntoPrinterAndBitmapDCs()
        {
            TestEnvironment.WriteConfig();
            // Satellite tiles are drawn onto a printer display first.
            TileLayer layer = new TileLayer(GoogleMeta.SatelliteUrl);
            using (BitmapDisplay display = TestEnvironment.Draw(layer, DeviceType.PRINTER, TestEnvironment.Around(layer, Lon, Lat)))
            {
                TestEnvironment.AssertShowsServedTile(display, layer, 200, 150);
            }

            using (BitmapDisplay display = new BitmapDisplay(DeviceType.WINDOW, 400, 300))
            {
                // A window display with this property set must also end up showing served tiles.
                display.Properties["CIV_TILE_DRAWING"] = true;
                display.ZoomTo(TestEnvironment.Around(layer, Lon, Lat));
                TestEnvironment.Draw(layer, display);
                TestEnvironment.AssertShowsServedTile(display, layer, 200, 150);
            }
        }

        [Fact]
        public void DrawsThroughRasterFilesWithoutADC()
        {
            TestEnvironment.WriteConfig();
            TileLayer layer = new TileLayer(BaiduMeta.VectorUrl);
            // Both raster-file device types are drawn without a device context.
            foreach (DeviceType deviceType in new[] { DeviceType.IMAGE, DeviceType.BITMAP })
            {
                using (BitmapDisplay display = TestEnvironment.Draw(layer, deviceType, TestEnvironment.Around(layer, Lon, Lat), withDC: false))
                {
                    TestEnvironment.AssertShowsServedTile(display, layer, 200, 150);
                    // A pixel near the lower-left corner checks that the drawing reaches the edge
                    // of the extent, not only its centre.
                    TestEnvironment.AssertShowsServedTile(display, layer, 20, 280);
                }
            }
        }

        /// <summary>
        /// Passes if the draw thread ends within the minute that TestEnvironment.Draw waits. An
        /// IOException escaping that thread would instead end the test process, because .NET ends
        /// the process on any unhandled thread exception.
        /// </summary>
        [Fact]
        public void RasterDrawEndsWhenTheDisplayRefusesAStrip()
        {
            TestEnvironment.WriteConfig();
            TileLayer layer = new TileLayer(BaiduMeta.VectorUrl);
            using (RefusingDisplay display = new RefusingDisplay())
            {
                display.ZoomTo(TestEnvironment.Around(layer, Lon, Lat));
                TestEnvironment.Draw(layer, display);
            }
        }

        /// <summary>
        /// A raster-file display whose renderer cannot take the image files.
        /// </summary>
        private class RefusingDisplay : BitmapDisplay, IDisplay
        {
            /// <summary>
            /// IMAGE device with no device context, so drawing has to go through image files.
            /// </summary>
            public RefusingDisplay() : base(DeviceType.IMAGE, 400, 300, false)
            {
            }

            /// <summary>
            /// Because RefusingDisplay lists IDisplay again, this method replaces BitmapDisplay's
            /// implementation for every call made through the interface.
            /// </summary>
            void IDisplay.DispImageFile(string file, int width, int height, double x, double y, short flag)
            {
                throw new IOException("The display cannot take " + file);
            }
        }

        /// <summary>
        /// Each reprojected coordinate type must draw served tiles and cache them under its own
        /// file-name suffix. Param74 has no projection element because its parameters come from
        /// trans_params.json.
        /// </summary>
        [Theory]
        [InlineData(CoordType.GeoCoord, "_geo.png", "<GeoCoord xoffset=\"0.5\" yoffset=\"-0.25\"/>")]
        [InlineData(CoordType.GaussCoord, "_gauss.png", "<GaussCoord ellipsetype=\"WGS84\" middleline=\"117\" xoffset=\"100\" yoffset=\"200\"/>")]
        [InlineData(CoordType.UserDefineCoord, "_local.png", "<UserDefineCoord ellipsetype=\"XiAn80\" middleline=\"117\" xoffset=\"0\" yoffset=\"0\"><PointsPair>"
            + "<PointPair longitude=\"116\" latitude=\"39\" x=\"3000\" y=\"1000\"/><PointPair longitude=\"117\" latitude=\"40\" x=\"89000\" y=\"111000\"/></PointsPair></UserDefineCoord>")]
        [InlineData(CoordType.Param74Coord, "_param74.png", "")]
        public void DrawsReprojectedTilesAndCachesThem(CoordType coordType, string cacheSuffix, string projection)
        {
            TestEnvironment.WriteTransParams(1, 117);
            // The RestoreBox spans longitude 110 to 120 and latitude 30 to 45.
            TestEnvironment.WriteConfig("<RestoreBox>110 30 120 45</RestoreBox><DynamicProject use=\"True\" type=\"" + coordType + "\">" + projection + "</DynamicProject>");
            TileLayer layer = new TileLayer(GoogleMeta.VectorUrl);
            Assert.Equal(coordType, layer.CoordType);

            using (BitmapDisplay display = TestEnvironment.Draw(layer, DeviceType.WINDOW, TestEnvironment.Around(layer, Lon, Lat)))
            {
                TestEnvironment.AssertShowsServedTile(display, layer, 200, 150);
            }
            Assert.NotEmpty(Directory.GetFiles(Config.GetTileBufferPath(TileType.GoogleVector), "*" + cacheSuffix, SearchOption.AllDirectories));

            // (115, 37.5) is the middle of that box, (110 + 120) / 2 and (30 + 45) / 2, and once
            // projected it must fall inside the layer's map bound.
            PointD centre = layer.LbToXy(new PointD(115, 37.5));
            Assert.InRange(centre.X, layer.MapBound.XMin, layer.MapBound.XMax);
            Assert.InRange(centre.Y, layer.MapBound.YMin, layer.MapBound.YMax);
        }

        /// <summary>
        /// Every coordinate type must convert a point to map coordinates and back to within six
        /// decimals.
        /// </summary>
        [Theory]
        [InlineData(CoordType.GeoCoord, "<GeoCoord xoffset=\"0.5\" yoffset=\"-0.25\"/>")]
        [InlineData(CoordType.GaussCoord, "<GaussCoord ellipsetype=\"WGS84\" middleline=\"117\" xoffset=\"100\" yoffset=\"200\"/>")]
        [InlineData(CoordType.UserDefineCoord, "<UserDefineCoord ellipsetype=\"BeiJing54\" middleline=\"117\" xoffset=\"10\" yoffset=\"20\"><PointsPair>"
            + "<PointPair longitude=\"116\" latitude=\"39\" x=\"3000\" y=\"1000\"/><PointPair longitude=\"117\" latitude=\"40\" x=\"89000\" y=\"111000\"/></PointsPair></UserDefineCoord>")]
        [InlineData(CoordType.Param74Coord, "")]
        public void ConvertsCoordinatesBothWays(CoordType coordType, string projection)
        {
            TestEnvironment.WriteTransParams(4, 117);
            TestEnvironment.WriteConfig("<DynamicProject use=\"True\" type=\"" + coordType + "\">" + projection + "</DynamicProject>");
            TileLayer layer = new TileLayer(GoogleMeta.VectorUrl);

            PointD xy = layer.LbToXy(new PointD(Lon, Lat));
            PointD lb = layer.XyToLb(xy);
            Assert.Equal(Lon, lb.X, 6);
            Assert.Equal(Lat, lb.Y, 6);
            // GeoCoord takes its offsets away: 116.4 - 0.5 = 115.9 and 39.9 - (-0.25) = 40.15.
            if (coordType == CoordType.GeoCoord)
                Assert.Equal(new PointD(Lon - 0.5, Lat + 0.25), xy);
            // A point given as a pair maps onto its x and y less the element's offsets: 89000 - 10
            // = 88990 and 111000 - 20 = 110980.
            if (coordType == CoordType.UserDefineCoord)
            {
                PointD pairPoint = layer.LbToXy(new PointD(117, 40));
                Assert.Equal(89000 - 10, pairPoint.X, 3);
                Assert.Equal(111000 - 20, pairPoint.Y, 3);
            }
        }

        /// <summary>
        /// A user-defined system needs at least two point pairs; with one, the layer keeps its
        /// original coordinates.
        /// </summary>
        [Fact]
        public void UserDefinedSystemWithFewerThanTwoPairsFallsBackToOriginal()
        {
            TestEnvironment.WriteConfig("<DynamicProject use=\"True\" type=\"UserDefineCoord\"><UserDefineCoord ellipsetype=\"WGS84\" middleline=\"117\">"
                + "<PointsPair><PointPair longitude=\"116\" latitude=\"39\" x=\"0\" y=\"0\"/></PointsPair></UserDefineCoord></DynamicProject>");
            Assert.Equal(CoordType.Original, new TileLayer(GoogleMeta.VectorUrl).CoordType);
        }

        [Fact]
        public void DrawsCachedTilesOntoBitmapWithoutRequestingThem()
        {
            TestEnvironment.WriteConfig();
            TileLayer layer = new TileLayer(GoogleMeta.VectorUrl);
            // Without reprojection the round trip must hold to nine decimals.
            PointD lb = layer.XyToLb(layer.LbToXy(new PointD(Lon, Lat)));
            Assert.Equal(Lon, lb.X, 9);
            Assert.Equal(Lat, lb.Y, 9);

            // A 512-pixel tile at scale 2 is written straight into the cache with the layer's own
            // tile type and original coordinates, so the draw below can find it there.
            TileRequestInfo tile = new TileRequestInfo { TileType = layer.TileType, Level = 10, Row = 387, Col = 843, Scale = 2 };
            TileHelper.CacheTile(TestEnvironment.SolidPng(Color.FromArgb(255, 10, 200, 30), 512), tile, CoordType.Original);
            int requests = TestEnvironment.Server.RequestCount;

            // The extent lies inside that one tile, so only that tile is needed.
            using (BitmapDisplay display = TestEnvironment.Draw(layer, DeviceType.BITMAP, TestEnvironment.InsideTile(layer.TileMeta, 10, 387, 843), 256, 256))
            {
                Assert.Equal(Color.FromArgb(255, 10, 200, 30), display.Bitmap.GetPixel(128, 128));
            }
            // An unchanged request count shows the tile came from the cache.
            Assert.Equal(requests, TestEnvironment.Server.RequestCount);
        }

        [Fact]
        public void RefusedTileFailsAfterItsRetriesAndTheDrawEnds()
        {
            // This custom URL yields no tile: the centre pixel must stay transparent, and the draw
            // must still end.
            TestEnvironment.WriteConfig("<CustomUrl>http://mt0.google.cn/vt/refused</CustomUrl>");
            TileLayer layer = new TileLayer(GoogleMeta.VectorUrl);
            int requests = TestEnvironment.Server.RequestCount;

            using (BitmapDisplay display = TestEnvironment.Draw(layer, DeviceType.WINDOW, TestEnvironment.InsideTile(layer.TileMeta, 10, 387, 843), 256, 256))
            {
                Assert.Equal(0, display.Bitmap.GetPixel(128, 128).A);
            }
            // One request and six retries at the most; a retry may also fail before it arrives.
            Assert.InRange(TestEnvironment.Server.RequestCount - requests, 1, 7);
        }

        [Fact]
        public void UnansweredTileFailsAfterItsRetries()
        {
            // A proxy that takes connections and never answers: each request is aborted after 5 s.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            ConcurrentBag<TcpClient> connections = new ConcurrentBag<TcpClient>();
            // Accepts connections until Stop makes AcceptTcpClient throw; keeping each client in
            // the bag holds its connection open without answering.
            new Thread(() =>
            {
                try
                {
                    while (true)
                        connections.Add(silent.AcceptTcpClient());
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
            // Written directly rather than through WriteConfig, because the proxy must be the
            // silent listener.
            File.WriteAllText(Config.ConfigFilePath, "<GoogleMapConfig><ProxyURL>http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port
                + "/</ProxyURL><RenderTimeOut>50000</RenderTimeOut></GoogleMapConfig>");
            // Emptied so that no cached tile spares the layer from requesting.
            Config.ClearTileBuffer(TileType.AnyMap);
            TileLayer layer = new TileLayer(GoogleMeta.VectorUrl);

            TestEnvironment.Draw(layer, DeviceType.WINDOW, TestEnvironment.InsideTile(layer.TileMeta, 10, 387, 843), 256, 256).Dispose();
            // Stopping the listener ends the accept thread, and closing the clients frees the
            // connections.
            silent.Stop();
            foreach (TcpClient connection in connections)
                connection.Close();
            // One request and six retries, then the tile fails, before the 50 s render timeout.
            Assert.InRange(connections.Count, 1, 7);
        }

        [Fact]
        public void UnparseableRenderTimeOutKeepsTheDefaultSoWindowDrawsFinish()
        {
            // The value cannot be read as a number, so the layer keeps its default of 3000, and
            // the window draw must still finish and show tiles.
            TestEnvironment.WriteConfig("<RenderTimeOut>soon</RenderTimeOut>");
            TileLayer layer = new TileLayer(GoogleMeta.VectorUrl);
            Assert.Equal(3000, layer.Config.RenderTimeOut);
            using (BitmapDisplay display = TestEnvironment.Draw(layer, DeviceType.WINDOW, TestEnvironment.Around(layer, Lon, Lat)))
            {
                TestEnvironment.AssertShowsServedTile(display, layer, 200, 150);
            }
        }

        [Fact]
        public void DrawingNothingLeavesTheLayerReadyToDraw()
        {
            TestEnvironment.WriteConfig();
            TileLayer layer = new TileLayer(GoogleMeta.VectorUrl);
            // Called on the test thread; it must return and leave the layer able to draw a real
            // display afterwards.
            layer.Draw(null);
            using (BitmapDisplay display = TestEnvironment.Draw(layer, DeviceType.BITMAP, TestEnvironment.Around(layer, Lon, Lat)))
            {
                TestEnvironment.AssertShowsServedTile(display, layer, 200, 150);
            }
        }

        [Fact]
        public void WithoutSettingsFileTheLayerUsesDefaults()
        {
            TestEnvironment.WriteConfig();
            // WriteConfig empties the cache first; the settings file is then deleted so the layer
            // starts without one.
            File.Delete(Config.ConfigFilePath);
            TileRequestInfo tile = new TileRequestInfo { TileType = TileType.GoogleVector, Level = 10, Row = 387, Col = 843, Scale = 2 };
            TileHelper.CacheTile(TestEnvironment.SolidPng(Color.Blue, 512), tile, CoordType.Original);

            TileLayer layer = new TileLayer(GoogleMeta.VectorUrl);
            using (BitmapDisplay display = TestEnvironment.Draw(layer, DeviceType.BITMAP, TestEnvironment.InsideTile(layer.TileMeta, 10, 387, 843), 256, 256))
            {
                // Compared as ARGB because Color equality also compares whether a colour is named,
                // and Color.Blue is named.
                Assert.Equal(Color.Blue.ToArgb(), display.Bitmap.GetPixel(128, 128).ToArgb());
            }
            // Saving must recreate the settings file.
            layer.SaveConfig();
            Assert.True(File.Exists(Config.ConfigFilePath));
        }

        [Fact]
        public void WritesTheDebugLogWhenTheSettingsOpenIt()
        {
            // Deleted first so that the text checked below comes from this test's draw.
            string logFile = Path.Combine(TestEnvironment.Folder, "JallaLorDebugLog.txt");
            File.Delete(logFile);
            TestEnvironment.WriteConfig("<Debug open=\"True\"/>");
            TileLayer layer = new TileLayer(GoogleMeta.VectorUrl);
            TestEnvironment.Draw(layer, DeviceType.BITMAP, TestEnvironment.Around(layer, Lon, Lat)).Dispose();

            TestEnvironment.WriteConfig();
            new TileLayer(GoogleMeta.VectorUrl);
            // The expected line contains the BITMAP device name used by the draw above.
            Assert.Contains("请求使用 BITMAP 绘制", File.ReadAllText(logFile));
        }
    }
}
