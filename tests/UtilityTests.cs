/*
 * Checks the pixel helpers LockBitmap and PointBitmap on 24-bit, 32-bit and 8-bit indexed bitmaps,
 * including that their writes reach the bitmap once they are disposed. It also checks that a
 * PointBitmap finalizer survives a bitmap that was already disposed. Finally it checks that
 * BlockedLock lets in exactly MaxCount threads at once and never more.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Threading;
using Xunit;

namespace City.Common.Bms.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void LockBitmapReadsAndWritesPixelsInEachDepth()
        {
            // 24 bpp with a width of 3 pads each row to 12 bytes.
            using (Bitmap bitmap = new Bitmap(3, 2, PixelFormat.Format24bppRgb))
            {
                bitmap.SetPixel(2, 1, Color.FromArgb(10, 20, 30));
                using (LockBitmap pixels = new LockBitmap(bitmap))
                {
                    // Two padded rows of 12 bytes give 24 bytes. The index of (1, 1) is one row
                    // plus one 3-byte pixel: 12 + 3 = 15.
                    Assert.Equal(24, pixels.ByteLength);
                    Assert.Equal(Color.FromArgb(10, 20, 30), pixels.GetPixel(2, 1));
                    Assert.Equal(15, pixels.GetIndex(1, 1));
                    pixels.SetPixel(0, 1, Color.FromArgb(40, 50, 60));
                }
                // Checked after the using block, so the write must be copied back to the bitmap
                // when LockBitmap is disposed.
                Assert.Equal(Color.FromArgb(40, 50, 60).ToArgb(), bitmap.GetPixel(0, 1).ToArgb());
            }

            using (Bitmap bitmap = new Bitmap(2, 2, PixelFormat.Format32bppArgb))
            using (LockBitmap pixels = new LockBitmap(bitmap))
            {
                pixels.SetPixel(1, 1, Color.FromArgb(128, 1, 2, 3));
                Assert.Equal(Color.FromArgb(128, 1, 2, 3), pixels.GetPixel(1, 1));
                // x = 2 lies outside the 2-pixel width, and reading it gives Color.Transparent
                // rather than an exception.
                Assert.Equal(Color.Transparent, pixels.GetPixel(2, 1));
            }

            using (Bitmap bitmap = new Bitmap(2, 2, PixelFormat.Format8bppIndexed))
            using (LockBitmap pixels = new LockBitmap(bitmap))
            {
                // On an indexed bitmap the test expects this colour to select palette entry 5.
                pixels.SetPixel(1, 0, Color.FromArgb(0, 0, 5));
                Assert.Equal(bitmap.Palette.Entries[5], pixels.GetPixel(1, 0));
            }
        }

        [Fact]
        public void PointBitmapReadsAndWritesPixelsInEachDepth()
        {
            foreach (PixelFormat format in new[] { PixelFormat.Format24bppRgb, PixelFormat.Format32bppArgb })
            {
                using (Bitmap bitmap = new Bitmap(3, 2, format))
                {
                    using (PointBitmap pixels = new PointBitmap(bitmap))
                    {
                        // Alpha 255 is used so the same colour reads back from the 24-bit bitmap,
                        // which stores no alpha.
                        pixels.SetPixel(2, 1, Color.FromArgb(255, 10, 20, 30));
                        Assert.Equal(Color.FromArgb(255, 10, 20, 30), pixels.GetPixel(2, 1));
                    }
                    Assert.Equal(Color.FromArgb(255, 10, 20, 30).ToArgb(), bitmap.GetPixel(2, 1).ToArgb());
                }
            }

            using (Bitmap bitmap = new Bitmap(2, 2, PixelFormat.Format8bppIndexed))
            using (PointBitmap pixels = new PointBitmap(bitmap))
            {
                // On an 8-bit indexed bitmap the value reads back as a grey with all three
                // channels equal to 77.
                pixels.SetPixel(0, 1, Color.FromArgb(0, 0, 77));
                Assert.Equal(Color.FromArgb(77, 77, 77), pixels.GetPixel(0, 1));
            }

            // A wrapper left to the finalizer after its bitmap was disposed: no exception may
            // escape the finalizer, as that ends the process.
            Bitmap disposed = new Bitmap(2, 2, PixelFormat.Format24bppRgb);
            PointBitmap left = new PointBitmap(disposed);
            disposed.Dispose();
            // Finalize is called by reflection so that it runs now; an exception from it would
            // surface as a TargetInvocationException and fail the test.
            typeof(PointBitmap).GetMethod("Finalize", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(left, null);
        }

        [Fact]
        public void BlockedLockLetsNoMoreThanMaxCountHoldIt()
        {
            BlockedLock blockedLock = new BlockedLock { MaxCount = 2 };
            int holders = 0, mostHolders = 0;
            // The barrier releases all 16 threads together each round, so they contend for the
            // lock at the same moment.
            Barrier start = new Barrier(16);
            Thread[] threads = new Thread[16];
            for (int i = 0; i < threads.Length; i++)
            {
                threads[i] = new Thread(() =>
                {
                    for (int round = 0; round < 150; round++)
                    {
                        start.SignalAndWait();
                        blockedLock.Lock();
                        int now = Interlocked.Increment(ref holders);
                        // Records the highest number of threads inside the lock at once.
                        InterlockedMax(ref mostHolders, now);
                        Thread.Sleep(1);
                        Interlocked.Decrement(ref holders);
                        blockedLock.Unlock();
                    }
                });
                threads[i].Start();
            }
            foreach (Thread thread in threads)
                thread.Join();
            // Exactly 2: more would break the limit, and fewer would mean the lock never let two
            // threads in together.
            Assert.Equal(2, mostHolders);
        }

        /// <summary>
        /// Raises target to value unless it is already at least that high. CompareExchange fails
        /// and the loop retries when another thread changed target between the read and the write.
        /// </summary>
        private static void InterlockedMax(ref int target, int value)
        {
            int seen;
            while ((seen = target) < value && Interlocked.CompareExchange(ref target, value, seen) != seen)
            {
            }
        }
    }
}
