/*
 * Keeps a per-pixel background model of a video stream, built from the first byte of each input
 * pixel, then marks the pixels that differ from it, boxes the changed regions and follows one of
 * them from frame to frame. StableStream must run before Subtract, because Subtract reads the
 * StableBackground grid that StableStream creates and updates. Both pass their bitmaps to
 * BitmapToIntPtr, which locks them as 24-bit pixel data and calls the matching worker.
 * SubtractCall first moves the tracked box by comparing grey-level histograms at randomly sampled
 * positions. It then builds the difference image, grows and merges boxes, picks a new target when
 * none is tracked, and draws everything into the output. Tracking state lives in static fields
 * shared by every call, so frames must arrive in order and from a single stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;

namespace ImageProcessing
{
    /// <summary>
    /// 特征提取
    /// </summary>
    public static class FeatureExtraction
    {
        /// <summary>
        /// 稳定背景值
        /// </summary>
        public static byte[,] StableBackground;

        /// <summary>
        /// 消除噪声
        /// </summary>
        public static byte[,] EliminateNoise;

        /// <summary>
        /// 追踪中心
        /// </summary>
        public static event EventHandler<EventArgsPTZ> OnPTZControl;

        #region 对外接口函数

        /// <summary>
        /// 以视频流求取稳定背景值
        /// </summary>
        /// <param name="imageIn">输入图片</param>
        /// <param name="imageOut">输出图片</param>
        /// <returns>执行时间(ms)</returns>
        public static unsafe long StableStream(Bitmap imageIn, Bitmap imageOut)
        {
            // 数据类型指向对应间接函数
            CheckInOut(imageIn, imageOut, "StableStream");
            // The grid is created once, sized to the first output image, and reused by every later
            // call and by Subtract, so all frames are expected to keep that size.
            if (StableBackground == null)
                StableBackground = new byte[imageOut.Width, imageOut.Height];
            // 设置中间变量
            return BitmapToIntPtr(imageIn, imageOut, StableStreamCall);
        }

        /// <summary>
        /// 稳定背景执行函数
        /// </summary>
        /// <param name="pIn">输入图片IntPtr</param>
        /// <param name="pOut">输出图片IntPtr</param>
        /// <param name="imageIn">输入图片大小</param>
        /// <param name="imageOut">输出图片大小</param>
        private static unsafe void StableStreamCall(byte* pIn, byte* pOut, Size imageIn, Size imageOut)
        {
            // The input is indexed with the output's width, so input and output must have the same
            // size.
            for (int y = 0; y < imageOut.Height; y++)
                for (int x = 0; x < imageOut.Width; x++)
                {
                    // GetIndex points at the blue byte of a 24-bit pixel, so only the first byte
                    // of each input pixel feeds the background.
                    int element = GetIndex(x, y, imageOut.Width);
                    byte pixelIn = pIn[element];
                    // A stored 0 means this pixel has no background yet, so that frame seeds it
                    // directly. Worked update: background 40 and input 100 give (60+14)/15 = 4, so
                    // 44. Input 30 gives (-10-14)/15 = -1, which as a byte is 255, and the byte
                    // sum wraps to 39.
                    byte pixelOut = StableBackground[x, y];
                    // 判断当前帧输入像素点是否等于当前背景值
                    if (pixelOut == 0)  //当前还未计算当前像素背景
                        StableBackground[x, y] = pixelIn;
                    else if (pixelIn != pixelOut)   //判断当前帧输入像素点与当前像素值是否不等
                    {
                        //将背景值靠近当前像素点 (pixelIn - pixelOut ± 14) / 15, at least one level either way
                        StableBackground[x, y] += (byte)((pixelIn - pixelOut + (pixelIn > pixelOut ? 14 : -14)) / 15);
                    }
                    // 设置输出图片
                    pOut[element + 2]
                        = pOut[element + 1]
                        = pOut[element] = StableBackground[x, y];
                }
        }

        /// <summary>
        /// 差分法求取运动对象
        /// </summary>
        /// <param name="imageIn">输入图像</param>
        /// <param name="imageOut">输出图像</param>
        /// <returns>执行时间(ms)</returns>
        public static unsafe long Subtract(Bitmap imageIn, Bitmap imageOut)
        {
            // 检查图片是否为空
            CheckInOut(imageIn, imageOut, "Subtract");
            if (EliminateNoise == null)
                EliminateNoise = new byte[imageOut.Width, imageOut.Height];
            // 调用间接函数-图像处理
            return BitmapToIntPtr(imageIn, imageOut, SubtractCall);
        }

        /// <summary>
        /// 差分执行函数
        /// </summary>
        /// <param name="pIn">输入图片IntPtr</param>
        /// <param name="pOut">输出图片IntPtr</param>
        /// <param name="imageIn">输入图片大小</param>
        /// <param name="imageOut">输出图片大小</param>
        private static unsafe void SubtractCall(byte* pIn, byte* pOut, Size imageIn, Size imageOut)
        {
            // Stays empty unless the tracking update below runs, so the particle drawing at the
            // end of this method draws only in those frames.
            Point[] particles = new Point[0];
            # region 跟踪
            // Tracking reads the raw input before the difference image overwrites the output
            // buffer. A target chosen later in this call is first handled here on the next frame.
            if (startTrack)
            {
                if (!initialTrack)
                {
                    // On the first frame after a target is chosen, 500 sample points are drawn
                    // relative to the box origin and kept fixed. The box's histogram over those
                    // points becomes the template that every later frame is compared against.
                    pointFeatures = GetRandomPoint(new Rectangle(new Point(), rectTrack.Size), 500);
                    mouldFeature = GetFeatureHistogram(rectTrack, pIn, imageOut, pointFeatures);
                    initialTrack = true;
                }
                else
                {
                    // 20 candidate top-left corners are drawn around the current corner, normally
                    // distributed within the 50 by 50 window that RectParticle offsets by -25 on
                    // each axis.
                    particles = GetRandomPoint(new Rectangle(rectTrack.Left + RectParticle.X, rectTrack.Top + RectParticle.Y, RectParticle.Width, RectParticle.Height), 20);
                    // 获取最相近的特征中心
                    Point locationMax = rectTrack.Location;
                    // A candidate replaces the best one only with a strictly higher score, so ties
                    // keep the earlier candidate. If every score is 0, the current location stays.
                    int similarRatio = 0;
                    byte[] similarFeature = new byte[0];

                    for (int i = 0; i < particles.Length; i++)
                    {
                        // Each candidate keeps the tracked box's size and reuses the fixed sample
                        // points, so the histograms are comparable bin by bin.
                        byte[] feature = GetFeatureHistogram(new Rectangle(particles[i], rectTrack.Size), pIn, imageOut, pointFeatures);
                        int similar = GetSimilarFeature(mouldFeature, feature);
                        if (similarRatio < similar)
                        {
                            similarRatio = similar;
                            locationMax = particles[i];
                            similarFeature = feature;
                        }
                    }

                    /********************************************/
                    /*        根据散粒群加权求取中心             */
                    /********************************************/
                    int[] similarRatios = new int[particles.Length]; //粒子点相似度
                    // A second pass scores each candidate again, this time to weight its corner.
                    // similarTotal is the sum of those weights and serves as the divisor.
                    int similarTotal = 0;
                    int similarFinal = 0;
                    for (int i = 0; i < particles.Length; i++)
                    {
                        byte[] feature = GetFeatureHistogram(new Rectangle(particles[i], rectTrack.Size), pIn, imageOut, pointFeatures);
                        similarRatios[i] = GetSimilarFeature(mouldFeature, feature);
                        similarTotal += similarRatios[i];
                    }
                    Point locationWeighted = new Point();
                    for (int i = 0; i < particles.Length; i++)
                    {
                        // Each term is divided before it is added, so truncation happens per
                        // particle. Corners (10,0) scoring 3 and (20,0) scoring 1, total 4, give
                        // 30/4 = 7 plus 20/4 = 5, so X = 12.
                        locationWeighted.X += particles[i].X * similarRatios[i] / similarTotal;
                        locationWeighted.Y += particles[i].Y * similarRatios[i] / similarTotal;
                    }
                    // The weighted corner is scored against the template too. The box then moves
                    // to the single best candidate only if that candidate beats the weighted
                    // corner's score, and otherwise to the weighted corner.
                    similarFeature = GetFeatureHistogram(new Rectangle(locationWeighted, rectTrack.Size), pIn, imageOut, pointFeatures);
                    similarFinal = GetSimilarFeature(mouldFeature, similarFeature);


                    /********************************************/
                    /*             替换PTZ追踪的条件，减少抖动    */
                    /********************************************/
                    rectTrack.Location = similarRatio > similarFinal ? locationMax : locationWeighted;

                    // The allowed area is the image shrunk by SizePadding, 50 pixels, on every
                    // side. For a 640 by 480 frame it runs from (50,50) to (590,430).
                    Rectangle rectAvailable = new Rectangle(new Point(), imageOut);
                    rectAvailable.Inflate(-SizePadding.Width, -SizePadding.Height);
                    // Tracking is dropped if the moved box leaves that area, if the best candidate
                    // scored below 51200, or if intersectNumber has been counted down to zero.
                    // Identical histograms score 256*255 = 65280. The counter falls in each frame
                    // where no detected box overlapped the track.
                    if (!rectAvailable.Contains(rectTrack) || similarRatio < 51200 || intersectNumber <= 0)
                    {
                        // The reset clears the template and sample points so the next target is
                        // initialised from scratch. It also gives that target a random box colour
                        // and restarts the miss counter at 50, although the counter's first value
                        // is 25.
                        initialTrack = false;
                        startTrack = false;
                        rectTrack = new Rectangle(0, 0, 0, 0);
                        pointFeatures = new Point[0];
                        mouldFeature = new byte[0];
                        colorTrack = Color.FromArgb(random.Next(256), random.Next(256), random.Next(256));
                        intersectNumber = 50;
                        commodCount = 0;
                        // The event is raised only when there is a subscriber, with a null sender
                        // and command 0. commod is updated only in that case.
                        if (OnPTZControl != null)
                        {
                            commod = 0;
                            OnPTZControl(null, new EventArgsPTZ(0));
                        }
                    }
                }
            }
            #endregion
            #region 差分轮廓求取
            // 求差分图像
            for (int y = 0; y < imageOut.Height; y++)
                for (int x = 0; x < imageOut.Width; x++)
                {
                    int element = GetIndex(x, y, imageOut.Width);
                    // Only the blue byte of each output pixel is written here: 255 where input and
                    // background differ by more than 50 levels, and 0 otherwise. Background 120
                    // and input 60 differ by 60, so that pixel is marked.
                    pOut[element] = Math.Abs(StableBackground[x, y] - *(pIn + element)) > 50 ? (byte)0xFF : (byte)0x00;
                }

            // Each still-marked pixel seeds a box. The box grows right along its row, then down
            // while the next row has marked pixels under it, then left, right again and down
            // again. Each edge stops at the first line with no marked pixel.
            List<Rectangle> listRectangles = new List<Rectangle>();
            // 求差分图像轮廓
            for (int y = 0; y < imageOut.Height; y++)
                for (int x = 0; x < imageOut.Width; x++)
                    if (pOut[GetIndex(x, y, imageOut.Width)] == 255)
                    {
                        Rectangle rectangle = new Rectangle(x, y, 1, 1);
                        // 向右方向寻找
                        for (int x_temp = rectangle.Right; x_temp < imageOut.Width; x_temp++)
                        {
                            if (pOut[GetIndex(x_temp, y, imageOut.Width)] != 255)
                            {
                                // If the marked run reaches the right edge of the image, no break
                                // happens and the width stays 1.
                                rectangle.Width = x_temp - x;
                                break;
                            }
                        }
                        // 向下方向寻找
                        for (int y_temp = rectangle.Bottom; y_temp < imageOut.Height; y_temp++)
                        {
                            // A row counts as empty only if none of its pixels between the box's
                            // current left and right edges is marked.
                            bool isRectComplete = true;
                            for (int x_temp = rectangle.Left; x_temp < rectangle.Right; x_temp++)
                                if (pOut[GetIndex(x_temp, y_temp, imageOut.Width)] == 255)
                                {
                                    isRectComplete = false;
                                    break;
                                }
                            if (isRectComplete)
                            {
                                // Height is measured from the seed row, which stays the box's top
                                // through every step. If no empty row comes before the bottom
                                // edge, the height is left unchanged.
                                rectangle.Height = y_temp - y;
                                break;
                            }
                        }
                        // 向左方向寻找
                        for (int x_temp = rectangle.Left - 1; x_temp > 0; x_temp--)
                        {
                            // The loop stops before column 0, so the left edge found here, the
                            // column after the first empty one, is never left of column 2.
                            bool isRectComplete = true;
                            // The left search tests whole columns over the box's current height,
                            // so a blob that widens further down can pull the left edge out.
                            for (int y_temp = rectangle.Top; y_temp < rectangle.Bottom; y_temp++)
                                if (pOut[GetIndex(x_temp, y_temp, imageOut.Width)] == 255)
                                {
                                    isRectComplete = false;
                                    break;
                                }
                            if (isRectComplete)
                            {
                                // Width grows by the number of columns gained on the left, so
                                // Right stays where it was.
                                rectangle.Width += rectangle.Left - x_temp - 1;
                                rectangle.X = x_temp + 1;
                                break;
                            }
                        }
                        // 再次向右方向寻找
                        for (int x_temp = rectangle.Right; x_temp < imageOut.Width; x_temp++)
                        {
                            bool isRectComplete = true;
                            for (int y_temp = rectangle.Top; y_temp < rectangle.Bottom; y_temp++)
                                if (pOut[GetIndex(x_temp, y_temp, imageOut.Width)] == 255)
                                {
                                    isRectComplete = false;
                                    break;
                                }
                            if (isRectComplete)
                            {
                                // Width is measured from the left edge, which the previous step
                                // may have moved.
                                rectangle.Width = x_temp - rectangle.Left;
                                break;
                            }
                        }
                        // 向下方向寻找
                        for (int y_temp = rectangle.Bottom; y_temp < imageOut.Height; y_temp++)
                        {
                            bool isRectComplete = true;
                            for (int x_temp = rectangle.Left; x_temp < rectangle.Right; x_temp++)
                                if (pOut[GetIndex(x_temp, y_temp, imageOut.Width)] == 255)
                                {
                                    isRectComplete = false;
                                    break;
                                }
                            if (isRectComplete)
                            {
                                // The second downward pass covers the widened box, so marked
                                // pixels that sit only under the new columns extend the height as
                                // well.
                                rectangle.Height = y_temp - y;
                                break;
                            }
                        }
                        // Boxes of 10 pixels or less in either dimension are dropped. Their pixels
                        // stay marked, so later scan positions can seed them again.
                        if (rectangle.Width <= SizeAvailable.Width || rectangle.Height <= SizeAvailable.Height)
                            continue;
                        // 存储矩形
                        listRectangles.Add(rectangle);

                        // 在自己当前差分图上添加矩形轮廓
                        for (int y_temp = rectangle.Top; y_temp < rectangle.Bottom; y_temp++)
                            for (int x_temp = rectangle.Left; x_temp < rectangle.Right; x_temp++)
                                if (pOut[GetIndex(x_temp, y_temp, imageOut.Width)] == 255)
                                {
                                    // Kept pixels lose their blue 255 and gain green, so the ==
                                    // 255 test no longer matches them and no later seed rebuilds
                                    // the same box. The box's pixels also show green in the
                                    // output.
                                    pOut[GetIndex(x_temp, y_temp, imageOut.Width)] = 0x00;
                                    pOut[GetIndex(x_temp, y_temp, imageOut.Width) + 1] = 0xFF;
                                }
                    }

            // 合并相交矩形
            bool hasChanged = false;
            // Boxes separated by a gap of under 20 pixels are merged, because each is grown by 10
            // on every side before the overlap test. After each merge the list has changed, so the
            // scan starts over. Every merge removes one entry, so the loop ends.
            do
            {
                hasChanged = false;
                for (int i = 0; i < listRectangles.Count - 1; i++)
                {
                    bool hasExist = false;
                    for (int j = i + 1; j < listRectangles.Count; j++)
                    {
                        Rectangle rect1 = listRectangles[i], rect2 = listRectangles[j];
                        rect1.Inflate(10, 10);
                        rect2.Inflate(10, 10);
                        if (rect1.IntersectsWith(rect2))
                        {
                            // Both boxes are shrunk back so that Remove finds the stored values.
                            // The union of the two originals goes to the end of the list.
                            rect1.Inflate(-10, -10);
                            rect2.Inflate(-10, -10);
                            listRectangles.Remove(rect1);
                            listRectangles.Remove(rect2);
                            listRectangles.Add(Rectangle.Union(rect1, rect2));
                            hasExist = true;
                            break;
                        }
                    }
                    // 判断是否中断循环操作
                    if (hasExist)
                    {
                        hasChanged = true;
                        break;
                    }
                }
            } while (hasChanged);
            #endregion
            #region 计算跟踪范围、设置跟踪矩形
            // 记录面积最大的矩形轮廓
            Rectangle rectMaxArea = new Rectangle();
            // Set when any eligible box overlaps the tracked box. A tracked frame without such an
            // overlap costs one from intersectNumber, and the tracking step checks the counter on
            // the next frame.
            bool inRect = false;    //当前跟踪点是否在矩形内部
            // Boxes within 50 pixels of any image edge are skipped, both as targets and for the
            // overlap test. Among the rest the largest area wins, and ties keep the earlier box.
            foreach (Rectangle rect in listRectangles)
            {
                // 判断矩形轮廓是否过于靠近图像边缘
                if (rect.Left < SizePadding.Width || rect.Top < SizePadding.Height || imageOut.Width - rect.Right < SizePadding.Width || imageOut.Height - rect.Bottom < SizePadding.Height)
                    continue;

                // 判断矩形是否更大
                if (rectMaxArea.Width == 0 && rectMaxArea.Height == 0 ||
                    rect.Width * rect.Height > rectMaxArea.Width * rectMaxArea.Height)
                    rectMaxArea = rect;

                // 判断矩形是否与跟踪矩形相交
                if (rect.IntersectsWith(rectTrack))
                    inRect = true;
            }
            // 判断中断，跟踪点超时
            if (startTrack && !inRect)
                intersectNumber--;
            // 设置跟踪范围
            if (!startTrack)
            {
                // A new target is taken only when no track is running and some eligible box was
                // found. An empty default Rectangle means none was found.
                if (rectMaxArea != new Rectangle())
                {
                    startTrack = true;
                    rectTrack = rectMaxArea;
                }
            }

            // 画出轮廓矩形
            foreach (Rectangle rect in listRectangles)
            {
                // The box outlines are drawn over the difference marks. The tracked box is drawn
                // after them, so it ends up on top.
                DrawRectangle(rect, Color.DarkCyan, pOut, imageOut);
            }
            // 画出跟踪矩形
            if (rectTrack.Width > 0 && rectTrack.Height > 0)
                DrawRectangle(rectTrack, colorTrack, pOut, imageOut);

            // 在跟踪范围画出对应的跟踪点
            if (startTrack)
            {
                // Particles are candidate top-left corners. Each one is marked by setting green
                // and red to 255, leaving the pixel's blue byte as it is.
                foreach (Point point in particles)
                {
                    int elementIndex = GetIndex(point.X, point.Y, imageOut.Width);
                    // 设置黄色；
                    *(pOut + elementIndex + 1) = 0xFF;
                    *(pOut + elementIndex + 2) = 0xFF;
                }
            }
            #endregion
        }

        #endregion

        #region 度量相似程度
        /// <summary>
        /// 计算特征值相似程度
        /// </summary>
        /// <param name="feature1">特征值1</param>
        /// <param name="feature2">特征值2</param>
        /// <returns>相似程度</returns>
        private static int GetSimilarFeature(byte[] feature1, byte[] feature2)
        {
            // 判断特征值有效
            if (feature1 == null || feature2 == null)
                throw new Exception("feature is null");

            // Sums 255 minus the absolute bin difference over the shorter of the two arrays, so a
            // larger result means more alike. Two identical 256-bin histograms score 65280, and an
            // empty array scores 0.
            int result = 0;
            for (int i = 0; i < Math.Min(feature1.Length, feature2.Length); i++)
                result += 255 - Math.Abs(feature1[i] - feature2[i]);
            return result;
        }

        /// <summary>
        /// 计算特征值，计算方式为：灰度直方图方法。
        /// </summary>
        /// <param name="rect">要计算特征值的矩形区域</param>
        /// <param name="pBuffer">计算矩形对应的像素数据在内存中的地址</param>
        /// <param name="sizeBuffer">矩形像素数据对应图片的大小</param>
        /// <param name="pointFeature">特征点集合</param>
        /// <returns>特征值</returns>
        private static unsafe byte[] GetFeatureHistogram(Rectangle rect, byte* pBuffer, Size sizeBuffer, Point[] pointFeature)
        {
            // One bin per grey level, counted over the fixed feature points. Each bin is a byte and
            // stops at 255 rather than wrap.
            byte[] bytes = new byte[256];
            foreach (Point point in pointFeature)
            {
                // Each sample point is offset by the box origin, and only the first byte of that
                // pixel is read. The box plus its points must lie inside the image.
                byte gray = pBuffer[GetIndex(rect.X + point.X, rect.Y + point.Y, sizeBuffer.Width)];
                if (bytes[gray] < 255)
                    bytes[gray]++;
            }
            // The array always has 256 bins, one per value of the byte that was read.
            return bytes;
        }

        /// <summary>
        /// 在rgb图像上绘制矩形
        /// </summary>
        /// <param name="rect">矩形</param>
        /// <param name="color">颜色</param>
        /// <param name="pBuffer">图像像素值所在内存地址</param>
        /// <param name="sizeBuffer">图像大小</param>
        private static unsafe void DrawRectangle(Rectangle rect, Color color, byte* pBuffer, Size sizeBuffer)
        {
            // 画上下边线
            for (int x = rect.Left; x < rect.Right; x++)
            {
                // Right and Bottom are exclusive, so the last column and row are Right-1 and
                // Bottom-1. Bytes are written blue, green, red, the order of 24-bit pixel data.
                // There is no clipping, so rect must lie inside the buffer.
                int elementTop = GetIndex(x, rect.Top, sizeBuffer.Width);
                int elementBottom = GetIndex(x, rect.Bottom - 1, sizeBuffer.Width);
                pBuffer[elementTop] = color.B;
                pBuffer[elementTop + 1] = color.G;
                pBuffer[elementTop + 2] = color.R;
                pBuffer[elementBottom] = color.B;
                pBuffer[elementBottom + 1] = color.G;
                pBuffer[elementBottom + 2] = color.R;
            }
            // 画左右两边
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                int elementLeft = GetIndex(rect.Left, y, sizeBuffer.Width);
                int elementRight = GetIndex(rect.Right - 1, y, sizeBuffer.Width);
                pBuffer[elementLeft] = color.B;
                pBuffer[elementLeft + 1] = color.G;
                pBuffer[elementLeft + 2] = color.R;
                pBuffer[elementRight] = color.B;
                pBuffer[elementRight + 1] = color.G;
                pBuffer[elementRight + 2] = color.R;
            }
        }

        /// <summary>
        /// 根据图片大小、横纵坐标获取数组索引
        /// </summary>
        /// <param name="x">横坐标</param>
        /// <param name="y">纵坐标</param>
        /// <param name="w">图像宽度(width)</param>
        /// <returns>数组索引</returns>
        private static int GetIndex(int x, int y, int w)
        {
            // This returns the offset of the blue byte in a 3-byte-per-pixel buffer whose rows are
            // padded to a multiple of 4 bytes, as LockBits lays them out. (2,1) at width 642 gives
            // 1928+2*3 = 1934.
            return y * ((w * 3 + 3) / 4 * 4) + x * 3;
        }
        #endregion
        #region 获取随机点集合
        /// <summary>
        /// 随机获取某个矩形区域内的特征点坐标
        /// </summary>
        /// <param name="rect">要提取特征点的矩形区间</param>
        /// <param name="count">特征点数量</param>
        /// <returns>点集合</returns>
        private static Point[] GetRandomPoint(Rectangle rect, int count)
        {
            // 判断矩形是否为空
            if (rect.Width == 0 || rect.Height == 0)
                throw new ApplicationException("width or height is zero");

            // Each point is a normal sample scaled so that one standard deviation is a quarter of
            // the width or height, centred on the rectangle's middle. For width 40 the mean is 20
            // and the deviation 10.
            PointF[] pointsF = new PointF[count];
            Point[] points = new Point[count];
            // 随机获取特征点
            for (int i = 0; i < count; i++)
            {
                // Samples outside [0, width-1) or [0, height-1) are drawn again, so every kept
                // point lies inside the rectangle.
                do
                {
                    pointsF[i] = GetRandomNormalDistrbution();
                    pointsF[i].X *= rect.Width / 4f;
                    pointsF[i].Y *= rect.Height / 4f;
                    pointsF[i].X += rect.Width / 2f;
                    pointsF[i].Y += rect.Height / 2f;
                } while (pointsF[i].X < 0 || pointsF[i].X >= rect.Width - 1 || pointsF[i].Y < 0 || pointsF[i].Y >= rect.Height - 1);
                // Convert.ToInt32 rounds to the nearest integer, with halves going to even. An
                // accepted 38.7 becomes 39, which is still inside a 40-wide rectangle.
                points[i].X = Convert.ToInt32(rect.X + pointsF[i].X);
                points[i].Y = Convert.ToInt32(rect.Y + pointsF[i].Y);
            }
            return points;
        }

        /// <summary>
        /// 随机数生成器
        /// </summary>
        /// <returns>随机数</returns>
        private static PointF GetRandomNormalDistrbution()
        {
            // Polar method: a uniform point in the square from -1 to 1 is kept only if it lies
            // inside the unit circle and is not the origin, where Log(0) gives negative infinity.
            double x1, x2;
            double w = 0.0;

            do
            {
                x1 = random.NextDouble();
                x2 = random.NextDouble();

                x1 = 2 * x1 - 1;
                x2 = 2 * x2 - 1;
                w = (x1 * x1) + (x2 * x2);
            } while ((w > 1.0) || (w == 0.0));

            // Scaling both coordinates by sqrt(-2 ln w / w) turns them into two independent
            // standard normal values.
            double w1 = Math.Sqrt((-2.0 * Math.Log(w)) / w);

            return new PointF(Convert.ToSingle(w1 * x1), Convert.ToSingle(w1 * x2));
        }
        #endregion

        /// <summary>
        /// 是否开始跟踪
        /// </summary>
        private static bool startTrack = false;

        /// <summary>
        /// 是否初始化对应变量
        /// </summary>
        private static bool initialTrack = false;

        /// <summary>
        /// 跟踪矩形
        /// </summary>
        private static Rectangle rectTrack = new Rectangle(0, 0, 0, 0);

        /// <summary>
        /// 算法提取的特征点集合
        /// </summary>
        private static Point[] pointFeatures = new Point[0];

        /// <summary>
        /// 跟踪对象特征
        /// </summary>
        private static byte[] mouldFeature = new byte[0];

        /// <summary>
        /// 跟踪矩形颜色
        /// </summary>
        private static Color colorTrack = Color.Yellow;

        /// <summary>
        /// 最小有效轮廓大小
        /// </summary>
        private static readonly Size SizeAvailable = new Size(10, 10);

        /// <summary>
        /// PTZ 运动时 padding 大小
        /// </summary>
        private static readonly Size SizePadding = new Size(50, 50);

        /// <summary>
        /// 追踪时 particle 相对于当前 编码中心点 的偏移
        /// </summary>
        private static readonly Rectangle RectParticle = new Rectangle(-25, -25, 50, 50);

        /// <summary>
        /// 跟踪比对最大失败次数
        /// </summary>
        private static int intersectNumber = 25;

        /// <summary>
        /// 摄像头控制指示
        /// </summary>
        private static int commod = 0;

        /// <summary>
        /// 摄像头控制指示
        /// </summary>
        private static int commodCount = 0;

        /// <summary>
        /// 随机数生成器
        /// </summary>
        private static Random random = new Random();

        /// <summary>
        /// 与图像处理有关间接函数委托
        /// </summary>
        /// <param name="pIn">输入图片IntPtr</param>
        /// <param name="pOut">输出图片IntPtr</param>
        /// <param name="imageIn">输入图片大小</param>
        /// <param name="imageOut">输出图片大小</param>
        unsafe delegate void ImageProcessCallback(byte* pIn, byte* pOut, Size imageIn, Size imageOut);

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
        /// 连接Bitmap类型与IntPtr指针
        /// </summary>
        /// <param name="imageIn">输入图像</param>
        /// <param name="imageOut">输出图像</param>
        /// <param name="imageProcess">图像处理方法</param>
        /// <returns>执行时间(ms)</returns>
        private static unsafe long BitmapToIntPtr(Bitmap imageIn, Bitmap imageOut, ImageProcessCallback imageProcess)
        {
            // 计算函数执行时间
            Stopwatch sw = Stopwatch.StartNew();
            // 锁定输入图像数据
            lock (imageOut)
            {
                // The lock on imageOut serialises with any other code that locks the same Bitmap
                // object, including the YV12 converters. Both images are locked as 24 bits per
                // pixel, and LockBits converts other formats into that layout.
                Rectangle rectIn = new Rectangle(0, 0, imageIn.Width, imageIn.Height);
                Rectangle rectOut = new Rectangle(0, 0, imageOut.Width, imageOut.Height);
                BitmapData inputData = imageIn.LockBits(rectIn, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                BitmapData outputData = imageOut.LockBits(rectOut, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
                byte* pInput = (byte*)inputData.Scan0.ToPointer(), pOutput = (byte*)outputData.Scan0.ToPointer();

                try
                {
                    // A null callback still locks and unlocks both images and returns the time.
                    // The time is measured from before the lock, so it includes any wait for it.
                    if (imageProcess != null)
                        imageProcess(pInput, pOutput, imageIn.Size, imageOut.Size);
                }
                finally
                {
                    // Unlocking happens in the reverse order of locking, also when the callback
                    // throws.
                    imageOut.UnlockBits(outputData);
                    imageIn.UnlockBits(inputData);
                }
            }
            // 返回函数执行时间
            return sw.ElapsedMilliseconds;
        }
    }
}
