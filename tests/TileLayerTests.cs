using System.Drawing;
using GISRENDERLib;
using Xunit;

namespace City.Common.Bms.Tests
{
    public class TileLayerTests
    {
        [Fact]
        public void DrawsCachedTilesOntoBitmapWithoutRequestingThem()
        {
            TestEnvironment.WriteConfig();
            TileLayer layer = new TileLayer(GoogleMeta.VectorUrl);

            PointD xy = layer.LbToXy(new PointD(116.4, 39.9));
            PointD lb = layer.XyToLb(xy);
            Assert.Equal(116.4, lb.X, 9);
            Assert.Equal(39.9, lb.Y, 9);

            TileRequestInfo tile = new TileRequestInfo { TileType = layer.TileType, Level = 10, Row = 387, Col = 843, Scale = 2 };
            TileHelper.CacheTile(TestEnvironment.SolidPng(Color.FromArgb(255, 10, 200, 30), 512), tile, CoordType.Original);
            int requests = TestEnvironment.Server.RequestCount;

            using (BitmapDisplay display = TestEnvironment.Draw(layer, DeviceType.BITMAP, TestEnvironment.InsideTile(layer.TileMeta, 10, 387, 843), 256, 256))
            {
                Assert.Equal(Color.FromArgb(255, 10, 200, 30), display.Bitmap.GetPixel(128, 128));
            }
            Assert.Equal(requests, TestEnvironment.Server.RequestCount);
        }
    }
}
