/*
 * Locks a GDI+ Bitmap's pixels for reading and writing as soon as it is constructed, and exposes
 * them as a raw byte pointer with per-pixel get and set helpers. A bitmap whose depth is not 8, 24
 * or 32 bits is first copied into a new Bitmap, and all pixel work then happens on that copy. A
 * pixel sits at byte y * Stride + x * Step, blue first. Dispose unlocks the bitmap and drops the
 * copy; the finalizer only marks the object disposed, so Dispose has to be called to release the
 * lock.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace City.Common.Bms
{
	public class LockBitmap : System.IDisposable
	{
		Bitmap source = null;
        Bitmap convertedSource = null;
		IntPtr Iptr = IntPtr.Zero;
		BitmapData bitmapData = null;

        bool isDisposed = false;

        public PixelFormat PixelFormat { get; private set; }
        public ColorPalette Palette { get; private set; }
        /// <summary>
        /// Points into memory owned by the locked bitmap and is valid only until Dispose unlocks
        /// it.
        /// </summary>
        public unsafe byte* Pixels { get; set; }
		public int ByteLength { get; private set; }
		public int Depth { get; private set; }
		public int Width { get; private set; }
		public int Height { get; private set; }
		public int Step { get; private set; }
		public int Stride { get; private set; }

		public LockBitmap(Bitmap source)
		{
			this.source = source;
			LockBits();
		}

		[DllImport("kernel32.dll")]
		public static extern IntPtr LocalAlloc(int flags, int size);

		[DllImport("kernel32.dll")]
		public static extern IntPtr LocalFree(IntPtr memBlock);

		[DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
		public static unsafe extern void CopyMemory(void* dst, void* src, int count);

		[DllImport("ntdll.dll")]
		public static unsafe extern void* memset(void* src, byte value, uint size);

		~LockBitmap()
		{
            Dispose(false);
		}

		// Lock the bitmap data
		private unsafe void LockBits()
		{
            try
            {
                Width = source.Width;
                Height = source.Height;

                // Depth
                Depth = Image.GetPixelFormatSize(source.PixelFormat);
                // From here on source is the copy, so reads and writes go to it rather than to the
                // caller's bitmap, and UnlockBits disposes it.
                if (Depth != 8 && Depth != 24 && Depth != 32)
                {
                    convertedSource = new Bitmap(source);
                    source = convertedSource;

                    Depth = Image.GetPixelFormatSize(source.PixelFormat);
                }

                PixelFormat = source.PixelFormat;
                // The palette is kept only for indexed formats; GetPixel looks colours up in it
                // only when the format is exactly Format8bppIndexed, and reads any other 8 bpp
                // format as a grey level.
                if ((PixelFormat & PixelFormat.Indexed) == PixelFormat.Indexed)
                    Palette = source.Palette;

                int PixelNumber = Width * Height;
                Rectangle rect = new Rectangle(0, 0, Width, Height);

                // Lock bitmap and return bitmap data
                bitmapData = source.LockBits(rect, ImageLockMode.ReadWrite,
                                             source.PixelFormat);

                // Bytes per pixel: 8, 24 and 32 bpp give 1, 3 and 4.
                Step = Depth / 8;
                Iptr = bitmapData.Scan0;
                Stride = bitmapData.Stride;
                // ByteLength counts the padding at the end of each row: a 3x2 24 bpp image with
                // a Stride of 12 gives 24.
                ByteLength = Stride * Height;
                Pixels = (byte*)Iptr.ToPointer();
            }
            catch(Exception ex)
            {
                throw ex;
            }
		}

		// Unlock the bitmap data
		private void UnlockBits()
		{
            try
            {
                source.UnlockBits(bitmapData);
                if (convertedSource != null)
                {
                    convertedSource.Dispose();
                    convertedSource = null;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
		}

		// Get the color of the specified pixel
		public unsafe Color GetPixel(int x, int y)
		{
			Color clr = Color.Empty;

			// Rows are Stride bytes apart, which may be more than Width*Step.
			int lclui = y * Stride + x * Step;
			// Worked case: in a 3x2 24 bpp image with Stride 12, pixel (2,1) starts at 12 + 6 = 18
			// and the last allowed start is 24 - 3 = 21, so it is read; an offset out of range
			// gives Transparent, while a Depth other than 8, 24 or 32 leaves the result Empty.
			if (lclui < 0 || lclui > ByteLength - Step)
				return Color.Transparent;

			if (Depth == 32) // For 32 bpp get Red, Green, Blue and Alpha
			{
				byte b = Pixels[lclui];
				byte g = Pixels[lclui + 1];
				byte r = Pixels[lclui + 2];
				byte a = Pixels[lclui + 3];
				clr = Color.FromArgb(a, r, g, b);
			}
			if (Depth == 24) // For 24 bpp get Red, Green and Blue
			{
				byte b = Pixels[lclui];
				byte g = Pixels[lclui + 1];
				byte r = Pixels[lclui + 2];
				clr = Color.FromArgb(r, g, b);
			}
			if (Depth == 8) // For 8 bpp get clr
			{
				byte c = Pixels[lclui];
				if (PixelFormat == PixelFormat.Format8bppIndexed)
				{
					clr = Palette.Entries[c];
				}
				else
				{
					clr = Color.FromArgb(c, c, c);
				}
			}

			return clr;
		}

		public int GetIndex(int x, int y)
		{
			int lclui = y * Stride + x * Step;
			// Returns the same byte offset into Pixels that GetPixel and SetPixel use, and throws
			// when a pixel starting there would run past ByteLength.
			if (lclui > ByteLength - Step) throw new System.IndexOutOfRangeException();

			return lclui;
		}

		// Set the color of the specified pixel
		public unsafe void SetPixel(int x, int y, Color color)
		{
			// Bytes go in the same blue, green, red, alpha order that GetPixel reads; at 8 bpp
			// only the blue component is stored as the single byte.
			int off = y * Stride + x * Step;

			if (Depth == 32) // For 32 bpp set Red, Green, Blue and Alpha
			{
				Pixels[off] = color.B;
				Pixels[off + 1] = color.G;
				Pixels[off + 2] = color.R;
				Pixels[off + 3] = color.A;
			}
			if (Depth == 24) // For 24 bpp set Red, Green and Blue
			{
				Pixels[off] = color.B;
				Pixels[off + 1] = color.G;
				Pixels[off + 2] = color.R;
			}
			if (Depth == 8) // For 8 bpp set clr
			{
				Pixels[off] = color.B;
			}
		}

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool isDisposing)
        {
            // Repeat calls return here, so UnlockBits runs at most once.
            if (isDisposed) return;

            if (isDisposing)
            {
                UnlockBits();
                source = null;
                Iptr = IntPtr.Zero;
                bitmapData = null;

                PixelFormat = PixelFormat.Undefined;
                unsafe
                {
                    Pixels = null;
                }
                Depth = 0;
                Width = 0;
                Height = 0;
                Step = 0;
            }
            isDisposed = true;
        }
    }
}
