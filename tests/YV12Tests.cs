using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Xunit;

namespace ImageProcessing.Tests
{
    /// <summary>
    /// Decoding YV12 frames and grey arrays.
    /// </summary>
    public class YV12Tests
    {
        /// <summary>
        /// Y plane of a 5x2 frame, a different level at every pixel. A 24bpp row of 5 pixels is
        /// padded from 15 to 16 bytes.
        /// </summary>
        private static readonly byte[] Levels = { 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 };

        /// <summary>
        /// Hands a pinned copy of the frame to the call.
        /// </summary>
        private static void Pinned(byte[] frame, Action<IntPtr> call)
        {
            GCHandle handle = GCHandle.Alloc(frame, GCHandleType.Pinned);
            try
            {
                call(handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
        }

        private static void AssertColour(Bitmap image, int x, int y, int red, int green, int blue)
        {
            Color pixel = image.GetPixel(x, y);
            Assert.InRange(pixel.R, red - 1, red + 1);
            Assert.InRange(pixel.G, green - 1, green + 1);
            Assert.InRange(pixel.B, blue - 1, blue + 1);
        }

        private static void AssertLevels(Bitmap image)
        {
            for (int y = 0; y < 2; y++)
                for (int x = 0; x < 5; x++)
                    AssertColour(image, x, y, Levels[y * 5 + x], Levels[y * 5 + x], Levels[y * 5 + x]);
        }

        [Fact]
        public void DecodeYV12ToRGBReadsVThenUPerBlockAndClamps()
        {
            // A 4x4 frame: 16 bytes of Y, then 4 of V, then 4 of U, one sample per 2x2 block.
            byte[] frame = new byte[24];
            for (int i = 0; i < 16; i++)
                frame[i] = 16;
            for (int i = 16; i < 24; i++)
                frame[i] = 128;
            frame[0] = 235;
            frame[16 + 0] = 128;
            frame[20 + 0] = 240;
            frame[16 + 3] = 240;
            frame[20 + 3] = 128;
            Bitmap image = new Bitmap(4, 4, PixelFormat.Format24bppRgb);

            Pinned(frame, p => YV12.DecodeYV12ToRGB(p, image));

            // Blue of about 481 is clamped to 255, not wrapped.
            AssertColour(image, 0, 0, 254, 211, 255);
            // Same block, so the same chroma; green below 0 is clamped to 0.
            AssertColour(image, 1, 0, 0, 0, 225);
            AssertColour(image, 1, 1, 0, 0, 225);
            // The last block takes V from the first chroma plane: red, not blue.
            AssertColour(image, 3, 3, 178, 0, 0);
            AssertColour(image, 2, 0, 0, 0, 0);

            // A 2x2 frame, whose rows are padded from 6 to 8 bytes: white under black.
            image = new Bitmap(2, 2, PixelFormat.Format24bppRgb);
            Pinned(new byte[] { 16, 16, 235, 16, 128, 128 }, p => YV12.DecodeYV12ToRGB(p, image));
            AssertColour(image, 0, 1, 255, 255, 255);
            AssertColour(image, 1, 1, 0, 0, 0);
        }

        [Fact]
        public void DecodeYV12ToGreyCopiesTheYPlane()
        {
            Bitmap image = new Bitmap(5, 2, PixelFormat.Format24bppRgb);

            Pinned(Levels, p => YV12.DecodeYV12ToGrey(p, image));

            AssertLevels(image);
        }

        [Fact]
        public void DecodeYV12ToGreyBytesIndexesXThenY()
        {
            byte[,] bytes = new byte[5, 2];

            Pinned(Levels, p => YV12.DecodeYV12ToGreyBytes(p, bytes));

            for (int y = 0; y < 2; y++)
                for (int x = 0; x < 5; x++)
                    Assert.Equal(Levels[y * 5 + x], bytes[x, y]);
        }

        [Fact]
        public void GreyBytesToBitmapWritesGreyPixels()
        {
            byte[,] bytes = new byte[5, 2];
            for (int y = 0; y < 2; y++)
                for (int x = 0; x < 5; x++)
                    bytes[x, y] = Levels[y * 5 + x];
            Bitmap image = new Bitmap(5, 2, PixelFormat.Format24bppRgb);

            YV12.GreyBytesToBitmap(bytes, image);

            AssertLevels(image);
        }

        [Fact]
        public void NullImagesThrowNamingTheCall()
        {
            Bitmap image = new Bitmap(4, 2, PixelFormat.Format24bppRgb);
            Assert.Equal("output image is null|DecodeYV12ToRGB", Assert.Throws<ApplicationException>(() => YV12.DecodeYV12ToRGB(IntPtr.Zero, null)).Message);
            Assert.Equal("output image is null|DecodeYV12ToGrey", Assert.Throws<ApplicationException>(() => YV12.DecodeYV12ToGrey(IntPtr.Zero, null)).Message);
            Assert.Equal("output image is null|DecodeYV12ToGreyBytes", Assert.Throws<ApplicationException>(() => YV12.DecodeYV12ToGreyBytes(IntPtr.Zero, null)).Message);
            Assert.Equal("input image is null|GreyBytesToBitmap", Assert.Throws<ApplicationException>(() => YV12.GreyBytesToBitmap(null, image)).Message);
            Assert.Equal("output image is null|GreyBytesToBitmap", Assert.Throws<ApplicationException>(() => YV12.GreyBytesToBitmap(new byte[4, 2], null)).Message);
        }
    }
}
