using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Xunit;

namespace ImageProcessing.Tests
{
    /// <summary>
    /// Background, motion boxes and tracking. FeatureExtraction is static, so its tests stay in this
    /// one class and do not run in parallel.
    /// </summary>
    public class FeatureExtractionTests
    {
        private const int Width = 320, Height = 240;

        /// <summary>
        /// Commands raised through OnPTZControl.
        /// </summary>
        private static readonly List<int> Commands = new List<int>();

        /// <summary>
        /// Grey levels 160..250 of a 30x30 object; they move with it.
        /// </summary>
        private static readonly int[,] Texture = new int[30, 30];

        static FeatureExtractionTests()
        {
            FeatureExtraction.OnPTZControl += (sender, e) => Commands.Add(e.Commond);
            Random random = new Random(1);
            for (int y = 0; y < 30; y++)
                for (int x = 0; x < 30; x++)
                    Texture[x, y] = random.Next(160, 251);
        }

        private static Bitmap Frame(int grey, int width = Width, int height = Height)
        {
            Bitmap image = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (Graphics graphics = Graphics.FromImage(image))
                graphics.Clear(Color.FromArgb(grey, grey, grey));
            return image;
        }

        private static void Fill(Bitmap image, Rectangle rect, int grey)
        {
            using (Graphics graphics = Graphics.FromImage(image))
            using (Brush brush = new SolidBrush(Color.FromArgb(grey, grey, grey)))
                graphics.FillRectangle(brush, rect);
        }

        /// <summary>
        /// A background of 100 with the textured object at the given corner.
        /// </summary>
        private static Bitmap ObjectFrame(int left, int top)
        {
            Bitmap image = Frame(100);
            for (int y = 0; y < 30; y++)
                for (int x = 0; x < 30; x++)
                    image.SetPixel(left + x, top + y, Color.FromArgb(Texture[x, y], Texture[x, y], Texture[x, y]));
            return image;
        }

        private static Bitmap Subtract(Bitmap frame)
        {
            Bitmap output = new Bitmap(frame.Width, frame.Height, PixelFormat.Format24bppRgb);
            FeatureExtraction.Subtract(frame, output);
            return output;
        }

        /// <summary>
        /// A new background of 100.
        /// </summary>
        private static void Background()
        {
            FeatureExtraction.StableBackground = null;
            FeatureExtraction.EliminateNoise = null;
            FeatureExtraction.StableStream(Frame(100), Frame(0));
        }

        /// <summary>
        /// Tracks an object, then loses it on empty frames: the tracker is idle and its miss
        /// countdown restarted.
        /// </summary>
        private static void ResetTracker()
        {
            Background();
            Subtract(ObjectFrame(145, 105));
            Commands.Clear();
            Bitmap empty = Frame(100);
            for (int i = 0; i < 200 && Commands.Count == 0; i++)
                Subtract(empty);
            Assert.Equal(new[] { 0 }, Commands);
            Commands.Clear();
        }

        private static bool IsDarkCyan(Color pixel)
        {
            return pixel.R == Color.DarkCyan.R && pixel.G == Color.DarkCyan.G && pixel.B == Color.DarkCyan.B;
        }

        [Fact]
        public void StableStreamStartsAtTheFirstFrameThenStepsTowardEachFrame()
        {
            FeatureExtraction.StableBackground = null;
            Bitmap output = Frame(0, 4, 2);

            FeatureExtraction.StableStream(Frame(100, 4, 2), output);
            Assert.Equal(100, output.GetPixel(3, 1).G);
            // Up by (160 - 100 + 14) / 15 = 4.
            FeatureExtraction.StableStream(Frame(160, 4, 2), output);
            Assert.Equal(104, output.GetPixel(3, 1).G);
            // Down by (40 - 104 - 14) / 15 = -5.
            FeatureExtraction.StableStream(Frame(40, 4, 2), output);
            Assert.Equal(99, output.GetPixel(3, 1).B);
            FeatureExtraction.StableBackground = null;
        }

        [Fact]
        public void NullImagesThrowNamingTheCall()
        {
            Bitmap image = Frame(0, 4, 2);
            Assert.Equal("input image is null|StableStream", Assert.Throws<ApplicationException>(() => FeatureExtraction.StableStream(null, image)).Message);
            Assert.Equal("output image is null|StableStream", Assert.Throws<ApplicationException>(() => FeatureExtraction.StableStream(image, null)).Message);
            Assert.Equal("input image is null|Subtract", Assert.Throws<ApplicationException>(() => FeatureExtraction.Subtract(null, image)).Message);
            Assert.Equal("output image is null|Subtract", Assert.Throws<ApplicationException>(() => FeatureExtraction.Subtract(image, null)).Message);
        }

        [Fact]
        public void SubtractFollowsTheObjectAndSendsCommand0WhenItIsGone()
        {
            ResetTracker();
            // Frames with nothing tracked do not count as misses of the next track.
            Bitmap output = Frame(100);
            for (int i = 0; i < 60; i++)
                Subtract(output);
            for (int i = 0; i < 15; i++)
                output = Subtract(ObjectFrame(100 + 3 * i, 100));

            // The particles are drawn around the track box's corner, which has followed the object.
            Rectangle near = new Rectangle(142, 100, 30, 30);
            near.Inflate(35, 35);
            int particles = 0;
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    Color pixel = output.GetPixel(x, y);
                    if (pixel.R == 255 && pixel.G == 255)
                    {
                        particles++;
                        Assert.True(near.Contains(x, y), "particle at " + x + "," + y);
                    }
                }
            Assert.True(particles > 0);
            Assert.Empty(Commands);

            Bitmap empty = Frame(100);
            for (int i = 0; i < 100 && Commands.Count == 0; i++)
                Subtract(empty);
            Assert.Equal(new[] { 0 }, Commands);
        }

        [Fact]
        public void SubtractLosesTheTrackWhenItNearsAnEdge()
        {
            ResetTracker();
            int left = 150;
            for (; left <= 280 && Commands.Count == 0; left += 4)
                Subtract(ObjectFrame(left, 100));

            // Lost from within 50 px of the right edge, with the object still in view.
            Assert.Equal(new[] { 0 }, Commands);
            Assert.InRange(left, 200, 284);
        }

        [Fact]
        public void SubtractLosesTheTrackAfterFramesWithoutMotionOnIt()
        {
            ResetTracker();
            Subtract(ObjectFrame(150, 100));
            Subtract(ObjectFrame(150, 100));
            // The object stops and becomes background: the tracker still finds it, but no box.
            FeatureExtraction.StableBackground = null;
            FeatureExtraction.StableStream(ObjectFrame(150, 100), Frame(0));
            int frames = 0;
            for (; frames < 80 && Commands.Count == 0; frames++)
                Subtract(ObjectFrame(150, 100));

            Assert.Equal(new[] { 0 }, Commands);
            // 50 misses, then lost at the next search.
            Assert.Equal(51, frames);
        }

        [Fact]
        public void SubtractBoxesPixelsMoreThan50OffInBoxesLargerThan10()
        {
            ResetTracker();
            Bitmap frame = Frame(100);
            Fill(frame, new Rectangle(10, 20, 15, 15), 150);
            Fill(frame, new Rectangle(10, 80, 11, 11), 49);
            Fill(frame, new Rectangle(10, 140, 10, 10), 200);

            Bitmap output = Subtract(frame);

            // 50 off is background, 51 below is motion in a box, a 10x10 blob stays unboxed.
            Assert.Equal(Color.FromArgb(0, 0, 0), output.GetPixel(17, 27));
            Assert.Equal(Color.FromArgb(0, 255, 0), output.GetPixel(15, 85));
            Assert.True(IsDarkCyan(output.GetPixel(20, 90)));
            Assert.Equal(Color.FromArgb(0, 0, 255), output.GetPixel(15, 145));
        }

        [Fact]
        public void SubtractMergesBoxesLessThan20Apart()
        {
            ResetTracker();
            Bitmap frame = Frame(100);
            Fill(frame, new Rectangle(10, 20, 15, 15), 200);
            Fill(frame, new Rectangle(10, 54, 15, 15), 200);
            Fill(frame, new Rectangle(10, 120, 15, 15), 200);
            Fill(frame, new Rectangle(10, 155, 15, 15), 200);

            Bitmap output = Subtract(frame);

            // 19 rows apart: one box; 20 rows apart: two.
            Assert.True(IsDarkCyan(output.GetPixel(24, 44)));
            Assert.Equal(Color.FromArgb(0, 0, 0), output.GetPixel(24, 145));
        }

        [Fact]
        public void SubtractTracksTheLargestBoxAwayFromTheEdges()
        {
            ResetTracker();
            Bitmap frame = Frame(100);
            Fill(frame, new Rectangle(10, 100, 60, 60), 200);
            Fill(frame, new Rectangle(130, 100, 40, 40), 200);
            Fill(frame, new Rectangle(220, 100, 20, 20), 200);

            Bitmap output = Subtract(frame);

            // The track box is drawn over the DarkCyan motion box in its own colour.
            Assert.True(IsDarkCyan(output.GetPixel(40, 100)));
            Assert.False(IsDarkCyan(output.GetPixel(150, 100)));
            Assert.True(IsDarkCyan(output.GetPixel(230, 100)));
        }
    }
}
