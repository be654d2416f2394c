/*
 * Tests that settings written by TestEnvironment.WriteConfig are read back from
 * Config.ConfigFilePath through Config.Load and TileLayer. They check that a named scheme
 * overrides the global values and falls back to them where it is empty. They also cover export,
 * import, reset, save and reload, the export error message, and where tiles are cached and
 * cleared.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

namespace City.Common.Bms.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// A UserDefineCoord block with xoffset 5 and two point pairs, shared by two tests that
        /// expect exactly two pairs and an XOffset of 5.
        /// </summary>
        private const string Pairs = "<UserDefineCoord ellipsetype=\"XiAn80\" middleline=\"117\" xoffset=\"5\" yoffset=\"6\"><PointsPair>"
            + "<PointPair longitude=\"116\" latitude=\"39\" x=\"3000\" y=\"1000\"/><PointPair longitude=\"117\" latitude=\"40\" x=\"89000\" y=\"111000\"/>"
            + "</PointsPair></UserDefineCoord>";

        [Fact]
        public void LoadsSavesAndSwitchesSettingsAndSchemes()
        {
            TestEnvironment.WriteConfig("<RenderTimeOut>4000</RenderTimeOut><RestoreBox>100 20 120 40</RestoreBox>"
                + "<DynamicProject use=\"True\" type=\"GaussCoord\"><GaussCoord ellipsetype=\"WGS84\" middleline=\"111\" xoffset=\"1\" yoffset=\"2\"/></DynamicProject>"
                + "<Scheme name=\"s1\"><DynamicProject use=\"True\" type=\"GeoCoord\"/><GeoCoord xoffset=\"0.5\" yoffset=\"0\"/></Scheme>");
            Assert.Equal(new[] { "s1" }, Config.GetSchemeNames(Config.ConfigFilePath));

            // With no scheme name, the global GaussCoord values are expected.
            Config config = Config.Load(Config.ConfigFilePath);
            Assert.Equal(4000, config.RenderTimeOut);
            Assert.Equal("GaussCoord", config.Current.Projection.Type);
            Assert.Equal(111, config.Current.Projection.GaussCoord.MiddleLine);

            // The trailing "name,s1" in the layer string makes the layer take scheme s1, which the
            // asserts below confirm through GeoCoord and 0.5.
            TileLayer layer = new TileLayer(GoogleMeta.VectorUrl + ",GoogleVector,name,s1");
            Assert.Equal(CoordType.GeoCoord, layer.CoordType);
            Assert.Equal(0.5, layer.Config.Current.Projection.GeoCoord.XOffset);

            string exported = Path.Combine(TestEnvironment.Folder, "exported.xml");
            layer.ExportConfig(exported);
            // After the reset the layer is Original, so getting GeoCoord back after the import
            // shows the exported file carried the scheme's projection.
            layer.ResetConfig();
            Assert.Equal(CoordType.Original, layer.CoordType);
            layer.ImportConfig(exported);
            Assert.Equal(CoordType.GeoCoord, layer.CoordType);

            layer.Config.Current.Projection.GeoCoord.XOffset = 0.75;
            layer.Config.Current.ProxyUrl = "http://127.0.0.1:1/";
            layer.Config.Current.Rectification = true;
            // Loading with "s1" reads back all three changed values, so the save wrote them into
            // that scheme.
            layer.SaveConfig();
            Config saved = Config.Load(Config.ConfigFilePath, "s1");
            Assert.Equal(0.75, saved.Current.Projection.GeoCoord.XOffset);
            Assert.Equal("http://127.0.0.1:1/", saved.Current.ProxyUrl);
            Assert.True(saved.Current.Rectification);
            // Clearing the scheme name and reloading brings back the global GaussCoord type.
            layer.ConfigScheme = null;
            layer.ReloadConfig();
            Assert.Equal(CoordType.GaussCoord, layer.CoordType);
            File.Delete(exported);
        }

        [Fact]
        public void SchemeFallsBackToTheGlobalValues()
        {
            // In s1, RestoreBox is empty and middleline is "none". The asserts expect the global
            // "100 20 120 40" and 117 instead, and the point pairs are set only globally.
            TestEnvironment.WriteConfig("<RestoreBox>100 20 120 40</RestoreBox><Rectification use=\"True\"/>"
                + "<DynamicProject use=\"True\" type=\"UserDefineCoord\"><GaussCoord ellipsetype=\"WGS84\" middleline=\"117\"/>" + Pairs + "</DynamicProject>"
                + "<Scheme name=\"s1\"><RestoreBox></RestoreBox><GaussCoord middleline=\"none\"/></Scheme>");
            Config config = Config.Load(Config.ConfigFilePath, "s1");
            Assert.Equal("100 20 120 40", config.Current.RestoreBox);
            Assert.Equal(TestEnvironment.Server.ProxyUrl, config.Current.ProxyUrl);
            Assert.True(config.Current.Rectification);
            Assert.Equal("UserDefineCoord", config.Current.Projection.Type);
            Assert.Equal(117, config.Current.Projection.GaussCoord.MiddleLine);
            Assert.Equal(5, config.Current.Projection.UserCoord.XOffset);
            Assert.Equal(2, config.Current.Projection.UserCoord.PointPairs.Count);
        }

        [Fact]
        public void ImportingTwiceKeepsOneCopyOfThePointPairs()
        {
            TestEnvironment.WriteConfig("<DynamicProject use=\"True\" type=\"UserDefineCoord\">" + Pairs + "</DynamicProject>");
            TileLayer layer = new TileLayer(GoogleMeta.VectorUrl);
            // Importing the same file twice must not double the list: the count stays 2, not 4.
            layer.ImportConfig(Config.ConfigFilePath);
            layer.ImportConfig(Config.ConfigFilePath);
            Assert.Equal(2, layer.Config.Current.Projection.UserCoord.PointPairs.Count);
        }

        [Fact]
        public void ExportErrorNamesTheExportedFile()
        {
            TestEnvironment.WriteConfig();
            TileLayer layer = new TileLayer(GoogleMeta.VectorUrl);
            // The folder does not exist, so the export has to fail.
            string target = Path.Combine(TestEnvironment.Folder, "missing-folder", "exported.xml");
            // CloseMessageBoxes returns the texts of the message boxes shown during the call;
            // exactly one is expected, starting with the fixed prefix, the target path and a full
            // stop.
            List<string> messages = TestEnvironment.CloseMessageBoxes(() => layer.ExportConfig(target));
            Assert.StartsWith("导出配置文件失败：" + target + "。", Assert.Single(messages));
        }

        [Fact]
        public void CachesTilesByTypeLevelRowColumnScaleAndProjection()
        {
            TestEnvironment.WriteConfig();
            TileRequestInfo tile = new TileRequestInfo { TileType = TileType.BaiduSatellite, Level = 3, Row = 2, Col = 1, Scale = 2 };
            string path = TileHelper.GetTileCachePath(tile, CoordType.GaussCoord);
            Assert.StartsWith(Config.GetTileBufferPath(TileType.BaiduSatellite), path);
            // The file name carries column 1, scale 2 as "@2x" and the projection as "_gauss".
            Assert.EndsWith("1@2x_gauss.png", path);
            Assert.EndsWith("GarnebexWMTSCache\\baidumap\\satellite_image\\", Config.GetTileBufferPath(TileType.BaiduSatellite));
            // The cache must be empty before the tile is written.
            Assert.Null(TileHelper.LoadCache(tile, CoordType.GaussCoord));

            using (Bitmap image = new Bitmap(16, 16))
            {
                image.SetPixel(3, 4, Color.Red);
                TileHelper.CacheTile(image, tile, CoordType.GaussCoord);
            }
            // The pixel must come back with the exact same ARGB value, so the cache keeps pixels
            // exactly.
            using (Bitmap cached = (Bitmap)TileHelper.LoadCache(tile, CoordType.GaussCoord))
            {
                Assert.Equal(Color.Red.ToArgb(), cached.GetPixel(3, 4).ToArgb());
            }

            // Clearing BaiduMap also removes this BaiduSatellite tile, whose buffer path ends in
            // baidumap\satellite_image\.
            Assert.True(Config.ClearTileBuffer(TileType.BaiduMap));
            Assert.Null(TileHelper.LoadCache(tile, CoordType.GaussCoord));
        }
    }
}
