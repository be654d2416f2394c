// Stand-in for the GIS renderer's COM library GISRENDERLib, which is not part of this repository.
// It holds only the types and members that TileLayer calls, and one display over a
// System.Drawing Bitmap, so that the layer can be loaded and drawn without the renderer.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace GISRENDERLib
{
    public struct Envelope
    {
        public double XMin, YMin, XMax, YMax;
    }

    public enum DeviceType { WINDOW, PRINTER, BITMAP, EPS, PS, IMAGE }

    public interface ITransformation
    {
        void GetDispRect(ref Envelope rect);
        void GetDeviceRect(ref Envelope rect);
        void GetClientRect(ref Envelope rect);
        void SetDispRect(ref Envelope rect);
        void SetDeviceRect(ref Envelope rect);
        void SetClientRect(ref Envelope rect);
        void DpToLp(int x, int y, ref double lx, ref double ly);
        void LpToDp2(double lx, double ly, ref double x, ref double y);
    }

    public interface IDisplay
    {
        ITransformation DisplayTransformation { get; }
        void DispImageFile(string file, int width, int height, double x, double y, short flag);
    }

    public interface IScreenDisplay
    {
        long hCurrentDC { get; }
        double Resolution { get; }
        void GetInvalidateRect(ref Envelope rect1, ref Envelope rect2);
        void MiddleDrawing();
    }

    public interface IDisplayDrv
    {
        void GetDCType(ref DeviceType deviceType);
    }

    public interface IDisplayProperty
    {
        object get_PropertyValue(string name);
    }

    /// <summary>
    /// Maps map (logical) coordinates linearly onto device pixels; device Y grows upward.
    /// </summary>
    public class DisplayTransformationClass : ITransformation
    {
        private Envelope _disp, _device, _client;

        public void GetDispRect(ref Envelope rect) { rect = _disp; }
        public void GetDeviceRect(ref Envelope rect) { rect = _device; }
        public void GetClientRect(ref Envelope rect) { rect = _client; }
        public void SetDispRect(ref Envelope rect) { _disp = rect; }
        public void SetDeviceRect(ref Envelope rect) { _device = rect; }
        public void SetClientRect(ref Envelope rect) { _client = rect; }

        public void DpToLp(int x, int y, ref double lx, ref double ly)
        {
            lx = _disp.XMin + (x - _device.XMin) * (_disp.XMax - _disp.XMin) / (_device.XMax - _device.XMin);
            ly = _disp.YMin + (y - _device.YMin) * (_disp.YMax - _disp.YMin) / (_device.YMax - _device.YMin);
        }

        public void LpToDp2(double lx, double ly, ref double x, ref double y)
        {
            x = _device.XMin + (lx - _disp.XMin) * (_device.XMax - _device.XMin) / (_disp.XMax - _disp.XMin);
            y = _device.YMin + (ly - _disp.YMin) * (_device.YMax - _device.YMin) / (_disp.YMax - _disp.YMin);
        }
    }

    /// <summary>
    /// A plain stand-in display of the renderer: one device type over a Bitmap. The host sets the
    /// map extent through DisplayTransformation, and may set property values and invalidated
    /// rectangles.
    /// </summary>
    public class BitmapDisplay : IDisplay, IScreenDisplay, IDisplayDrv, IDisplayProperty, IDisposable
    {
        private readonly DeviceType _deviceType;
        private readonly Graphics _dcGraphics;
        private readonly long _hdc;
        private readonly DisplayTransformationClass _transformation = new DisplayTransformationClass();
        private Envelope _invalidate1, _invalidate2;

        public readonly Bitmap Bitmap;
        public readonly Dictionary<string, object> Properties = new Dictionary<string, object>();
        /// <summary>
        /// Pixels per millimetre at 96 DPI.
        /// </summary>
        public double Resolution { get { return 96 / 25.4; } }
        public event EventHandler MiddleDrawn;

        public BitmapDisplay(DeviceType deviceType, int width, int height, bool withDC = true)
        {
            _deviceType = deviceType;
            Bitmap = new Bitmap(width, height);
            Envelope device = new Envelope { XMax = width, YMax = height };
            _transformation.SetDeviceRect(ref device);
            if (withDC)
            {
                _dcGraphics = Graphics.FromImage(Bitmap);
                _hdc = _dcGraphics.GetHdc().ToInt64();
            }
        }

        public ITransformation DisplayTransformation { get { return _transformation; } }

        /// <summary>
        /// Shows the whole extent, centred, with the aspect of the map kept.
        /// </summary>
        public void ZoomTo(Envelope extent)
        {
            double scale = Math.Max((extent.XMax - extent.XMin) / Bitmap.Width, (extent.YMax - extent.YMin) / Bitmap.Height);
            double x = (extent.XMin + extent.XMax) / 2, y = (extent.YMin + extent.YMax) / 2;
            Envelope disp = new Envelope
            {
                XMin = x - scale * Bitmap.Width / 2,
                XMax = x + scale * Bitmap.Width / 2,
                YMin = y - scale * Bitmap.Height / 2,
                YMax = y + scale * Bitmap.Height / 2
            };
            _transformation.SetDispRect(ref disp);
        }

        public long hCurrentDC { get { return _hdc; } }

        public void SetInvalidateRect(Envelope rect1, Envelope rect2)
        {
            _invalidate1 = rect1;
            _invalidate2 = rect2;
        }

        public void GetInvalidateRect(ref Envelope rect1, ref Envelope rect2)
        {
            rect1 = _invalidate1;
            rect2 = _invalidate2;
        }

        public void MiddleDrawing()
        {
            if (MiddleDrawn != null) MiddleDrawn(this, EventArgs.Empty);
        }

        public void GetDCType(ref DeviceType deviceType) { deviceType = _deviceType; }

        public object get_PropertyValue(string name)
        {
            object value;
            return Properties.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// Draws the image file at its device position; device rows count from the bottom.
        /// </summary>
        public void DispImageFile(string file, int width, int height, double x, double y, short flag)
        {
            using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(file)))
            using (Image image = Image.FromStream(stream))
            using (Graphics graphics = Graphics.FromImage(Bitmap))
            {
                graphics.DrawImage(image, new Rectangle((int)x, Bitmap.Height - (int)y - height, width, height));
            }
        }

        public void Dispose()
        {
            if (_dcGraphics != null)
            {
                _dcGraphics.ReleaseHdc(new IntPtr(_hdc));
                _dcGraphics.Dispose();
            }
            Bitmap.Dispose();
        }
    }
}
