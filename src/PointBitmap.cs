using System;
using System.Drawing;
using System.Drawing.Imaging;

/**
 * @功能说明：点阵图类，用于：写入图片信息到点阵图（非矢量图库使用）
 * @可能存在的今后调用接口描述：非矢量图库使用的绘图函数
 * @接口调用注意：无
 * @未完成功能及原因：无
 * @Bug记录：无
 * @Bug修改记录：1：2014-07-16 将点阵高Height属性改为：private set类型，防止中途更改高度导致数据读取出错
 * @Bug修改记录：2：2014-07-16 增加对点阵图实例是否销毁检查过程，防止对已销毁的类进行操作，导致崩溃
 */

namespace City.Common.Bms
{
	/// <summary>
	/// 图片点阵类，优化对图片的读写
	/// 构造时锁定BitLock，释放时解锁
	/// </summary>
	public class PointBitmap : IDisposable
	{
        /// <summary>
        /// 图片点阵对象
        /// </summary>
        private System.Drawing.Bitmap source = null;
        /// <summary>
        ///* 处理图片点阵实际内存位置
        /// </summary>
        IntPtr Iptr = IntPtr.Zero; 
        /// <summary>
        /// 图片锁定对象
        /// </summary>
        BitmapData bitmapData = null; 

        private int az;

        /// <summary>
        ///* 图片深度
        /// </summary>
        /// <value></value>
        /// <returns>深度值，8：8位表示 24：24位表示 32：32位表示</returns>
        /// <remarks>如果深度不为上述三个值之一，则构造时抛出异常</remarks>
        public int Depth {
            get { return az; }
            private set { az = value; }
        }

        private int ba;

        /// <summary>
        ///* 图片宽度
        /// </summary>
        /// <value></value>
        /// <returns></returns>
        /// <remarks></remarks>
        public int Width {
            get { return ba; }
            private set { ba = value; }
        }

        private int bb;

        /// <summary>
        /// 图片高度
        /// </summary>
        /// <value></value>
        /// <returns></returns>
        /// <remarks></remarks>
        public int Height {
            get { return bb; }
            private set { bb = value; }
        }

        /// <summary>
        ///* 该对象是否已经销毁,对象调用Dispose后可以销毁,如果再进行操作，则直接返回
        /// </summary>
        private bool isDisposed = false; 

		/// <summary>
		/// Locks the bitmap immediately, so the caller must not touch the source bitmap through
		/// System.Drawing until Dispose unlocks it; an unsupported depth throws here.
		/// </summary>
		public PointBitmap(Bitmap source) {
			this.source = source;

			//lock bits of bitmap to optimize get and put operations
			LockBits();
		}

        /// <summary>
        ///* 析构函数
        /// </summary>
        ~PointBitmap()
        {
            // Unlocks from the finalizer if the caller never disposed. There may be nothing left
            // to unlock (the constructor threw, or the source bitmap is already disposed), and an
            // exception on the finalizer thread would end the process, so a failure is ignored.
            if (!isDisposed)
			{
				try { Dispose(); } catch { }
			}
        }

        /// <summary>
        ///* 锁定图片点阵
        /// </summary>
        private void LockBits()
        {
            try
            {
                // Get width and height of bitmap
                Width = source.Width;
                // Height and Width are captured once at lock time and only change through this
                // method.
                Height = source.Height;

                // get total locked pixels count
                int PixelCount = Width * Height;

                // Create rectangle to lock
                Rectangle rect = new Rectangle(0, 0, Width, Height);

                // get source bitmap pixel format size
                Depth = System.Drawing.Image.GetPixelFormatSize(source.PixelFormat);

                // Check if bpp (Bits Per Pixel) is 8, 24, or 32
                if (Depth != 8 && Depth != 24 && Depth != 32)
                {
                    // Rejected before LockBits, so no lock is held when this throws.
                    throw new ArgumentException("Only 8, 24 and 32 bpp images are supported.");
                }

                // Lock bitmap and return bitmap data
                bitmapData = source.LockBits(rect, ImageLockMode.ReadWrite,source.PixelFormat);

                // Scan0 is only valid while the lock is held; GetPixel and SetPixel read through
                // it without checking isDisposed.
                Iptr = bitmapData.Scan0;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        ///* 解锁图片点阵
        /// </summary>
        private void UnlockBits()
        {
            try
            {
                // Unlock bitmap data
                source.UnlockBits(bitmapData);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        ///* 取得点阵图某点像素值,主要是过度到指定的地方把指针移过来，然后根据深度来进行读取
        /// </summary>
        /// <param name="x">x坐标</param>
        /// <param name="y">y坐标</param>
        /// <returns>颜色值，包括透明度</returns>
        public unsafe Color GetPixel(int x, int y)
        {
			unsafe {
			    byte* pPixel = (byte*)(this.Iptr.ToPointer());//指向位图缓存数据的指针
			    // Rows are advanced by Stride, not Width times bytes per pixel, because each
			    // locked row may be padded. Stride is used as given.
			    pPixel+=(bitmapData.Stride*y);//移动指针到图片数据要读取的行
			    // Byte offset within the row is bits-per-pixel times x divided by 8. For example,
			    // at 24 bpp and x = 10 that is 30 bytes. No bounds check is made, so x and y must
			    // lie inside Width and Height.
			    pPixel+=this.Depth*x/8;//再移动指针到要读取行的具体位置  //depth每一像素的位数/8位,算出每个象素占用的字节，*x移动到某像素的首地址 	 
			    Color color = Color.Empty;

				// Get color components count
				// Get start index of the specified pixel in the pixel array
				// Copy pixel data to color
				if (Depth == 32) // For 32 bpp get Red, Green, Blue and Alpha
				{
					// Locked pixel memory stores bytes as B, G, R, A from the lowest address,
					// hence the reversed offsets.
					int alpha = *(pPixel + 3);
					int red = *(pPixel + 2);
					int green = *(pPixel + 1);
					int blue = *(pPixel);

					color = Color.FromArgb(alpha, red, green, blue);
				}
				else if (Depth == 24) // For 24 bpp get Red, Green and Blue
				{
					int red = *(pPixel + 2);
					int green = *(pPixel + 1);
					int blue = *(pPixel);
					color = Color.FromArgb(red, green, blue);
			 
				}
				else if (Depth == 8) 
				// For 8 bpp get color value (Red, Green and Blue values are the same)
				{
					// The single 8-bit byte is read as a gray level and replicated into R, G and
					// B; any palette is ignored.
					int c = *(pPixel);
					color = Color.FromArgb(c, c, c);
				}
					// Depth is restricted to 8, 24 or 32 at lock time, so one of the branches
					// above always assigns the color.
					return color;
				}
	     }

     /// <summary>
     ///* 设置点阵图某点像素值，主要是确定指针，把指针移动到要设置的位置，然后根据当前点阵图的深度对该位置的数据设置
     /// </summary>
     /// <param name="x">x坐标</param>
     /// <param name="y">y坐标</param>
     /// <param name="c">颜色值，包括透明度</param>
     public unsafe void SetPixel(int x, int y, Color c)
        {
            unsafe
            {
                byte* pPixel = (byte*)(this.Iptr.ToPointer());//指向位图缓存数据的指针
                pPixel += (bitmapData.Stride * y);//移动指针到图片数据要读取的行
                pPixel += this.Depth * x / 8;//再移动指针到要读取行的具体位置 
				//depth每一像素的位数/8位,算出每个象素占用的字节，*x移动到某像素的首地址 	 

				if (Depth == 32) // For 32 bpp set Red, Green, Blue and Alpha
				 {
					 * (pPixel + 3) = c.A;
					 * (pPixel + 2) = c.R;
					 * (pPixel + 1) = c.G;
					 * pPixel = c.B;
				 }
				 else if (Depth == 24) // For 24 bpp set Red, Green and Blue
				 {
					 * (pPixel + 2)=c.R;
					 * (pPixel + 1) = c.G;
					 * pPixel = c.B;
				 }
				 else if (Depth == 8)
				 // For 8 bpp set color value (Red, Green and Blue values are the same)
				 {
					 * pPixel = c.B;
				 }
			}
	   }

     /// <summary>
     ///* 销毁点阵图：释放点阵图锁定链表
     /// </summary>
     public void Dispose()
        {
			if (isDisposed) return;
            // Set before unlocking so a second Dispose, or the finalizer after an explicit
            // Dispose, does not unlock twice.
            isDisposed = true;
            UnlockBits();
        }

	}
}
