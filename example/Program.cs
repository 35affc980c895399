using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using ImageProcessing;

namespace Example
{
    /// <summary>
    /// Runs the grey pipeline of the library on a raw YV12 clip and saves each motion image.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Number of the frame being processed, as in its file name.
        /// </summary>
        private static int frameNumber = 0;

        /// <summary>
        /// Reads CLIP frame by frame and writes OUTDIR/NNN.png for each.
        /// </summary>
        /// <param name="args">CLIP WIDTH HEIGHT OUTDIR</param>
        /// <returns>1 on a usage error, else 0</returns>
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("usage: mono example/bin/Debug/net48/Example.exe CLIP WIDTH HEIGHT OUTDIR");
                return 1;
            }
            int width = int.Parse(args[1]), height = int.Parse(args[2]);
            Directory.CreateDirectory(args[3]);
            FeatureExtraction.OnPTZControl += (sender, e) => Console.WriteLine("frame " + frameNumber + ": PTZ command " + e.Commond);

            // A YV12 frame: the Y plane, then two chroma planes of a quarter of its size each.
            byte[] frame = new byte[width * height * 3 / 2];
            GCHandle handle = GCHandle.Alloc(frame, GCHandleType.Pinned);
            Bitmap grey = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            Bitmap background = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (FileStream clip = File.OpenRead(args[0]))
            {
                while (clip.Read(frame, 0, frame.Length) == frame.Length)
                {
                    YV12.DecodeYV12ToGrey(handle.AddrOfPinnedObject(), grey);
                    FeatureExtraction.StableStream(grey, background);
                    using (Bitmap motion = new Bitmap(width, height, PixelFormat.Format24bppRgb))
                    {
                        FeatureExtraction.Subtract(grey, motion);
                        motion.Save(Path.Combine(args[3], frameNumber.ToString("D3") + ".png"), ImageFormat.Png);
                    }
                    frameNumber++;
                }
            }
            handle.Free();
            Console.WriteLine(frameNumber + " frames read");
            return 0;
        }
    }
}
