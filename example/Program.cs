/*
 * Runs the tile layer either interactively or as a one-shot render. With no arguments, a picker
 * dialog supplies a layer URL and MapForm shows that layer. With a URL and an output path, it
 * draws the layer once into an 800x600 BitmapDisplay, saves it as PNG and prints the layer's
 * metadata and bounds. MapForm keeps one current BitmapDisplay. Each redraw builds a fresh
 * display, swaps it in and invalidates the panel, and the Paint handler only copies the current
 * bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;
using City.Common.Bms;
using GISRENDERLib;

namespace Example
{
    /// <summary>
    /// Does the renderer's part: opens a TileLayer and draws it onto the stand-in display.
    /// With no arguments it shows the layer in a window; "Example.exe URL OUT.png [DEVICE]"
    /// draws it once into a PNG file.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Under Mono every tile request's timeout wait holds a pool thread, and the pool adds
            // threads slowly; enough of them from the start keeps a draw from waiting on the pool.
            ThreadPool.SetMinThreads(64, 64);
            // Interactive mode returns 1 when the picker is cancelled and 0 once the map window
            // has closed.
            if (args.Length == 0)
            {
                using (FormShowLayerUI picker = new FormShowLayerUI())
                {
                    if (picker.ShowDialog() != DialogResult.OK)
                        return 1;
                    Application.Run(new MapForm(new TileLayer(picker.LayerUrl)));
                }
                return 0;
            }

            // A lone URL with no output path is a usage error, exit code 2.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: Example.exe [URL OUT.png [WINDOW|PRINTER|BITMAP|IMAGE|EPS|PS]]");
                return 2;
            }
            TileLayer layer = new TileLayer(args[0]);
            // The device name is matched ignoring case, so "bitmap" works; an unknown name makes
            // Enum.Parse throw and ends the program. Without a third argument the device is
            // BITMAP.
            DeviceType deviceType = args.Length > 2 ? (DeviceType)Enum.Parse(typeof(DeviceType), args[2], true) : DeviceType.BITMAP;
            using (BitmapDisplay display = new BitmapDisplay(deviceType, 800, 600))
            {
                // ZoomTo must come before Draw so the whole MapBound fits the 800x600 display.
                display.ZoomTo(layer.MapBound);
                layer.Draw(display);
                // The bitmap is saved inside the using block, while the display that owns it is
                // still undisposed.
                display.Bitmap.Save(args[1], ImageFormat.Png);
            }

            Envelope bound = layer.MapBound;
            // The lower-left and upper-right corners of MapBound are converted separately to give
            // the bounds in longitude/latitude.
            PointD lowerLeft = layer.XyToLb(new PointD(bound.XMin, bound.YMin));
            PointD upperRight = layer.XyToLb(new PointD(bound.XMax, bound.YMax));
            Console.WriteLine("LayerName: " + layer.LayerName);
            Console.WriteLine("TileType: " + layer.TileType);
            Console.WriteLine("CoordType: " + layer.CoordType);
            Console.WriteLine("MapBound: {0} {1} {2} {3}", bound.XMin, bound.YMin, bound.XMax, bound.YMax);
            Console.WriteLine("MapBound in longitude/latitude: {0} {1} {2} {3}", lowerLeft.X, lowerLeft.Y, upperRight.X, upperRight.Y);
            return 0;
        }
    }

    /// <summary>
    /// A window that shows the layer over its MapBound and draws it again on resize.
    /// </summary>
    public class MapForm : Form
    {
        private TileLayer _layer;
        private BitmapDisplay _display;
        /// <summary>
        /// The panel is added to Controls before the menu, so the menu is docked first at the top
        /// and the panel fills the rest.
        /// </summary>
        private readonly Panel _mapPanel = new Panel { Dock = DockStyle.Fill };

        public MapForm(TileLayer layer)
        {
            _layer = layer;
            Text = layer.LayerName;
            ClientSize = new Size(800, 600);

            MenuStrip menu = new MenuStrip();
            menu.Items.Add("图层...", null, (sender, e) => PickLayer());
            menu.Items.Add("新建配置方案...", null, (sender, e) => NewScheme());
            Controls.Add(_mapPanel);
            Controls.Add(menu);
            MainMenuStrip = menu;

            _mapPanel.Paint += (sender, e) =>
            {
                // A Paint that comes before the first DrawMap finds no display and leaves the
                // panel blank.
                if (_display != null)
                    e.Graphics.DrawImage(_display.Bitmap, 0, 0);
            };
            _mapPanel.Resize += (sender, e) => DrawMap();
            Shown += (sender, e) => DrawMap();
            FormClosed += (sender, e) =>
            {
                if (_display != null)
                    _display.Dispose();
            };
        }

        private void DrawMap()
        {
            // A minimized or collapsed panel has zero size, and no display is built for it.
            if (_mapPanel.Width < 1 || _mapPanel.Height < 1)
                return;
            // The new display is fully drawn before the old one is disposed, so Paint always finds
            // a finished bitmap in _display.
            BitmapDisplay display = new BitmapDisplay(DeviceType.WINDOW, _mapPanel.Width, _mapPanel.Height);
            display.ZoomTo(_layer.MapBound);
            _layer.Draw(display);
            if (_display != null)
                _display.Dispose();
            _display = display;
            _mapPanel.Invalidate();
        }

        private void PickLayer()
        {
            using (FormShowLayerUI picker = new FormShowLayerUI())
            {
                if (picker.ShowDialog(this) != DialogResult.OK)
                    return;
                // Replacing the layer changes the window title, and the layer is drawn again at
                // the current panel size.
                _layer = new TileLayer(picker.LayerUrl);
                Text = _layer.LayerName;
                DrawMap();
            }
        }

        private void NewScheme()
        {
            using (FormNewScheme form = new FormNewScheme())
            {
                if (form.ShowDialog(this) != DialogResult.OK)
                    return;
                // With NeedCopy the current settings are saved under the new scheme name;
                // otherwise they are reset first, and the layer is redrawn because its settings
                // may have changed.
                _layer.ConfigScheme = form.NewName;
                if (!form.NeedCopy)
                    _layer.ResetConfig();
                _layer.SaveConfig();
                DrawMap();
            }
        }
    }
}
