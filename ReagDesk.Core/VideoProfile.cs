using System;
using System.IO;

namespace ReagDesk.Core
{
    /// <summary>
    /// Frame rate, JPEG quality and largest picture for one PictureQuality.
    /// </summary>
    public sealed class VideoProfile
    {
        private static readonly VideoProfile Economy = new VideoProfile(5, 50, 1280, 720);
        private static readonly VideoProfile Balanced = new VideoProfile(10, 70, 1600, 900);
        private static readonly VideoProfile Sharp = new VideoProfile(12, 85, 1920, 1200);

        public int FramesPerSecond { get; }
        public int JpegQuality { get; }
        private readonly int largestWidth, largestHeight;

        private VideoProfile(int framesPerSecond, int jpegQuality, int maxWidth, int maxHeight)
        {
            FramesPerSecond = framesPerSecond;
            JpegQuality = jpegQuality;
            largestWidth = maxWidth;
            largestHeight = maxHeight;
        }

        public static VideoProfile For(PictureQuality quality)
        {
            switch (quality)
            {
                case PictureQuality.Economy: return Economy;
                case PictureQuality.Balanced: return Balanced;
                case PictureQuality.Sharp: return Sharp;
                default: throw new InvalidDataException("Unknown picture quality.");
            }
        }

        /// <summary>
        /// Scales down, never up, keeping the aspect ratio, until the picture fits this profile and
        /// the limits JpegFrame.Inspect enforces. For example, 1920 by 1080 becomes 1600 by 900.
        /// </summary>
        public void Fit(int width, int height, out int fittedWidth, out int fittedHeight)
        {
            long w = Math.Max(1, width), h = Math.Max(1, height);
            int maxWidth = Math.Min(largestWidth, Protocol.MaxWidth), maxHeight = Math.Min(largestHeight, Protocol.MaxHeight);
            // Integer steps keep exact ratios such as 1920 to 1600 free of rounding up.
            if (w > maxWidth) { h = Math.Max(1, h * maxWidth / w); w = maxWidth; }
            if (h > maxHeight) { w = Math.Max(1, w * maxHeight / h); h = maxHeight; }
            if (w * h > Protocol.MaxFramePixels)
            {
                double scale = Math.Sqrt((double)Protocol.MaxFramePixels / (w * h));
                w = Math.Max(1, (long)(w * scale));
                h = Math.Max(1, (long)(h * scale));
            }
            fittedWidth = (int)w;
            fittedHeight = (int)h;
        }
    }
}
