/*
 * Converts raw YV12 frames into 24-bit bitmaps or a two-dimensional grey byte array, and copies
 * such an array back into a bitmap. A YV12 frame holds a full-size luma plane followed by
 * quarter-size V and then U planes. Each converter checks its target for null and locks the target
 * object, so calls that share a bitmap or array run one at a time. Pixels are written in blue,
 * green, red order using the bitmap's stride, and each converter returns the elapsed milliseconds.
 * The source pointer is read without bounds checks, so it must hold a whole frame of the target's
 * size.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;

namespace ImageProcessing
{
    /// <summary>
    /// YV12图像编码与像素点集合、位图类之间的转换
    /// </summary>
    public static class YV12
    {
        /// <summary>
        /// YV12编码转换为Bitmap类型
        /// </summary>
        /// <param name="pIn">IntPtr类型指针</param>
        /// <param name="imageOut">要转换为的Bitmap类型</param>
        /// <returns>执行时间</returns>
        public static unsafe long DecodeYV12ToRGB(IntPtr pIn, Bitmap imageOut)
        {
            // 检查图片是否为空
            CheckOutput(imageOut, "DecodeYV12ToRGB");

            // 计算函数执行时间
            Stopwatch sw = Stopwatch.StartNew();
            // 计算YV12不同通道的索引
            int imageWidth = imageOut.Width, imageHeight = imageOut.Height;
            // For 640 by 480 the Y plane is 307200 bytes, V starts at offset 307200, and U starts
            // at 307200 + 76800 = 384000.
            long countFrame = imageWidth * imageHeight;
            int indexY = 0;
            int indexUV = 0;
            byte* pY = (byte*)pIn.ToPointer();
            byte* pV = pY + countFrame;
            byte* pU = pV + (countFrame >> 2);

            // 锁定位图像素点集合
            lock (imageOut)
            {
                // Locking as 24 bits per pixel gives 3 bytes per pixel. Output rows are Stride
                // bytes apart, which can include padding, while the Y plane is packed with no row
                // padding.
                BitmapData outputData = imageOut.LockBits(new Rectangle(0, 0, imageWidth, imageHeight), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
                byte* pOutput = (byte*)outputData.Scan0.ToPointer();

                // 定义YUV YV12三通道的值
                byte y = 0x00;
                byte u = 0x00;
                byte v = 0x00;
                double rgb = 0.0;

                for (int y_position = 0; y_position < imageHeight; y_position++)
                {
                    for (int x_position = 0; x_position < imageWidth; x_position++)
                    {
                        // 计算YUV YV12各通道索引值
                        indexY = y_position * imageWidth + x_position;
                        // Each 2 by 2 block of pixels shares one chroma sample. For width 640, row
                        // 3 and column 5 give (1*640)/2 + 2 = 322.
                        indexUV = (y_position / 2 * imageWidth / 2) + (x_position / 2);
                        // 获得YUV YV12中Y U V三值
                        y = pY[indexY];
                        // The plane right after Y is V and the one after it is U.
                        v = pV[indexUV];
                        u = pU[indexUV];
                        // 计算BGR中索引值
                        indexY = y_position * outputData.Stride + x_position * 3;
                        // 计算BGR中 Blue 值
                        rgb = (1.164383 * (y - 16)) + (2.01723 * (u - 128)) + 0;
                        // BT.601 studio-range conversion: luma is stretched from the 16–235 range
                        // by 1.164383, and chroma is centred on 128. Each result is clamped to
                        // 0–255 before the byte cast truncates it. Y=16 with U=V=128 gives 0 on
                        // all three channels.
                        pOutput[indexY++] = (byte)(rgb < 0 ? 0 : (rgb > 255 ? 255 : rgb));
                        rgb = (1.164383 * (y - 16)) - (0.391762 * (u - 128)) - (0.812969 * (v - 128));
                        // Green uses both chroma values, blue only U, and red only V.
                        pOutput[indexY++] = (byte)(rgb < 0 ? 0 : (rgb > 255 ? 255 : rgb));
                        rgb = (1.164383 * (y - 16)) + (0) + (1.596016 * (v - 128));
                        pOutput[indexY] = (byte)(rgb < 0 ? 0 : (rgb > 255 ? 255 : rgb));
                    }
                }
                imageOut.UnlockBits(outputData);
            }

            return sw.ElapsedMilliseconds;
        }

        /// <summary>
        /// YV12编码转换为Bitmap类型-灰级图像
        /// </summary>
        /// <param name="pIn">IntPtr类型指针</param>
        /// <param name="imageOut">要转换为的Bitmap类型</param>
        /// <returns>执行时间</returns>
        public static unsafe long DecodeYV12ToGrey(IntPtr pIn, Bitmap imageOut)
        {
            // 检查图片是否为空
            CheckOutput(imageOut, "DecodeYV12ToGrey");

            // 计算函数执行时间
            Stopwatch sw = Stopwatch.StartNew();
            // 计算YV12不同通道的索引
            byte* pY = (byte*)pIn.ToPointer();
            // Only the Y plane is read, so the source needs just width*height bytes.
            int imageWidth = imageOut.Width, imageHeight = imageOut.Height;
            int indexY = 0;

            // 锁定位图像素点集合
            lock (imageOut)
            {
                BitmapData outputData = imageOut.LockBits(new Rectangle(0, 0, imageWidth, imageHeight), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
                byte* pOutput = (byte*)outputData.Scan0.ToPointer();

                for (int y_position = 0; y_position < imageHeight; y_position++)
                {
                    for (int x_position = 0; x_position < imageWidth; x_position++)
                    {
                        // 计算YUV YV12各通道索引值
                        indexY = y_position * imageWidth + x_position;
                        // 求取灰级图像管灰度值
                        byte gray = pY[indexY];
                        // 计算BGR中索引值
                        indexY = y_position * outputData.Stride + x_position * 3;
                        // The luma byte is copied into all three channels, so the bitmap shows the
                        // frame in grey.
                        pOutput[indexY + 2] = pOutput[indexY + 1] = pOutput[indexY] = gray;
                    }
                }

                imageOut.UnlockBits(outputData);
            }
            return sw.ElapsedMilliseconds;
        }

        /// <summary>
        /// YV12编码转换为灰级Byte数组
        /// </summary>
        /// <param name="pIn">IntPtr类型指针</param>
        /// <param name="bytesOut">要转换为的Byte二维数组</param>
        /// <returns>执行时间</returns>
        public static unsafe long DecodeYV12ToGreyBytes(IntPtr pIn, byte[,] bytesOut)
        {
            // 检查图片是否为空
            CheckOutput(bytesOut, "DecodeYV12ToGreyBytes");

            // 计算函数执行时间
            Stopwatch sw = Stopwatch.StartNew();
            // 计算YV12不同通道的索引
            byte* pY = (byte*)pIn.ToPointer();
            // The array is laid out [x, y], so GetLength(0) is the width. The source is read as
            // consecutive rows of that many bytes.
            int imageWidth = bytesOut.GetLength(0), imageHeight = bytesOut.GetLength(1);

            // 锁定位图像素点集合
            lock (bytesOut)
            {
                // The lock on the array serialises with other code that locks the same array. No
                // bitmap is involved, so there is no stride or padding.
                for (int y_position = 0; y_position < imageHeight; y_position++)
                {
                    for (int x_position = 0; x_position < imageWidth; x_position++)
                    {
                        bytesOut[x_position, y_position] = pY[y_position * imageWidth + x_position];
                    }
                }
            }
            return sw.ElapsedMilliseconds;
        }

        /// <summary>
        /// 灰级Byte数组转换为Bitmap类型
        /// </summary>
        /// <param name="bytesIn">要转换的Byte二维数组</param>
        /// <param name="imageOut">要转换为的Bitmap类型</param>
        /// <returns>执行时间</returns>
        public static unsafe long GreyBytesToBitmap(Byte[,] bytesIn, Bitmap imageOut)
        {
            // 检查图片是否为空
            CheckInOut(bytesIn, imageOut, "GreyBytesToBitmap");

            // 计算函数执行时间
            Stopwatch sw = Stopwatch.StartNew();
            // 计算图像像素总数
            int imageWidth = imageOut.Width, imageHeight = imageOut.Height;
            // The bitmap decides the size, so bytesIn must be at least as wide and as tall as
            // imageOut. A larger array is read only in its top-left part.
            int indexOutputY = 0;

            // 锁定位图像素点集合
            lock (imageOut)
            {
                BitmapData outputData = imageOut.LockBits(new Rectangle(0, 0, imageWidth, imageHeight), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
                byte* pOutput = (byte*)outputData.Scan0.ToPointer();

                for (int y_position = 0; y_position < imageHeight; y_position++)
                {
                    for (int x_position = 0; x_position < imageWidth; x_position++)
                    {
                        // 计算BGR中索引值
                        indexOutputY = y_position * outputData.Stride + x_position * 3;
                        // 求取灰级图像管灰度值
                        byte gray = bytesIn[x_position, y_position];
                        // Each grey value goes into blue, green and red alike, the same layout
                        // DecodeYV12ToGrey writes.
                        pOutput[indexOutputY + 2] = pOutput[indexOutputY + 1] = pOutput[indexOutputY] = gray;
                    }
                }
                imageOut.UnlockBits(outputData);
            }
            return sw.ElapsedMilliseconds;
        }

        /// <summary>
        /// 数据类型错误时抛出异常
        /// </summary>
        /// <param name="input">输入图像</param>
        /// <param name="output">输出图像</param>
        /// <param name="function">执行对应的方法</param>
        private static void CheckInOut(object input, object output, string function)
        {
            // 检查输入图片是否为空
            if (input == null)
                throw new ApplicationException("input image is null|" + function);
            // 检查输出图片是否为空
            if (output == null)
                throw new ApplicationException("output image is null|" + function);
        }

        /// <summary>
        /// 检查输入图片是否为空
        /// </summary>
        /// <param name="input">输入图片</param>
        /// <param name="function">执行函数名称</param>
        private static void CheckInput(object input, string function)
        {
            // 检查输入图片是否为空
            if (input == null)
                throw new ApplicationException("input image is null|" + function);
        }

        /// <summary>
        /// 检查输出图片是否为空
        /// </summary>
        /// <param name="output">输出图片</param>
        /// <param name="function">执行函数名称</param>
        private static void CheckOutput(object output, string function)
        {
            // 检查输出图片是否为空
            if (output == null)
                throw new ApplicationException("output image is null|" + function);
        }
    }
}
