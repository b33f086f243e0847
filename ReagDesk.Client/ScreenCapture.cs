using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ReagDesk.Core;

namespace ReagDesk.Client
{
    public sealed class ScreenCapture
    {
        /// <summary>
        /// Single throws if the system has no JPEG encoder or has more than one, which fails the
        /// type initializer and so every capture.
        /// </summary>
        private static readonly ImageCodecInfo Jpeg = ImageCodecInfo.GetImageEncoders().Single(c => c.FormatID == ImageFormat.Jpeg.Guid);

        private const int CursorShowing = 1;

        /// <summary>Captures the primary display with the default profile.</summary>
        public static byte[] Capture()
        {
            return Capture(DisplayTarget.PrimaryDisplay(), VideoProfile.For(PictureQuality.Balanced));
        }

        public static byte[] Capture(DisplayTarget target, VideoProfile profile)
        {
            if (target == null || profile == null)
            {
                throw new ArgumentNullException(target == null ? "target" : "profile");
            }
            // Both checks run before any pixels are read, so a locked desktop yields an exception
            // instead of a frame.
            target.ValidateCurrent();
            RequireInteractiveDesktop();
            var bounds = target.Bounds;
            using (var source = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format24bppRgb))
            {
                using (var graphics = Graphics.FromImage(source))
                {
                    graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size, CopyPixelOperation.SourceCopy);
                    // The stream has no mouse events, so the viewer needs the cursor image itself.
                    DrawCursor(graphics, bounds);
                }

                int width, height;
                profile.Fit(bounds.Width, bounds.Height, out width, out height);
                using (var scaled = new Bitmap(width, height, PixelFormat.Format24bppRgb))
                using (var graphics = Graphics.FromImage(scaled))
                using (var stream = new MemoryStream())
                using (var parameters = new EncoderParameters(1))
                {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    graphics.DrawImage(source, new Rectangle(0, 0, width, height));
                    parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)profile.JpegQuality);
                    scaled.Save(stream, Jpeg, parameters);
                    var bytes = stream.ToArray();
                    // Runs the same check Decode applies to incoming frames, so a frame the
                    // receiving side would reject throws here instead of being returned.
                    JpegFrame.Inspect(bytes, out width, out height);
                    return bytes;
                }
            }
        }

        private static void RequireInteractiveDesktop()
        {
            // 0x0001 requests only read access to desktop objects, which is enough to query the
            // name.
            var desktop = OpenInputDesktop(0, false, 0x0001);
            if (desktop == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "The interactive desktop is not available.");
            }
            try
            {
                var builder = new StringBuilder(256);
                int needed;
                // Index 2 asks for the object's name, and the length is given in bytes, two per
                // UTF-16 character. Only the desktop named "Default" passes, so the lock screen
                // and other secure desktops stop capture.
                if (!GetUserObjectInformation(desktop, 2, builder, builder.Capacity * 2, out needed)
                    || !string.Equals(builder.ToString(), "Default", StringComparison.OrdinalIgnoreCase))
                {
                    throw new Win32Exception("Screen sharing stops on a locked or secure desktop.");
                }
            }
            finally
            {
                CloseDesktop(desktop);
            }
        }

        [DllImport("user32.dll", SetLastError=true)]
        private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
        [DllImport("user32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        private static extern bool GetUserObjectInformation(IntPtr handle, int index, StringBuilder info, int length, out int needed);
        [DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr desktop);

        /// <summary>Validate an incoming JPEG before Windows decodes its bounded dimensions.</summary>
        public static Bitmap Decode(byte[] bytes)
        {
            int width, height;
            JpegFrame.Inspect(bytes, out width, out height);
            // The bytes are inspected before GDI+ parses them, and the decoder must then report
            // the same size or the frame is refused.
            using (var stream = new MemoryStream(bytes, false))
            using (var image = Image.FromStream(stream, false, true))
            {
                if (image.Width != width || image.Height != height) throw new InvalidDataException("JPEG dimensions do not match.");
                // Copied into a new Bitmap because a GDI+ image needs its stream for its whole
                // life, and this stream is disposed on return.
                return new Bitmap(image);
            }
        }

        private static void DrawCursor(Graphics graphics, Rectangle screen)
        {
            var info = new CursorInfo { Size = Marshal.SizeOf(typeof(CursorInfo)) };
            // Flags must equal exactly 1 (showing), so a hidden or suppressed cursor is not drawn.
            if (!GetCursorInfo(ref info) || info.Flags != CursorShowing) return;
            IconInfo iconInfo;
            if (!GetIconInfo(info.Cursor, out iconInfo)) return;
            try
            {
                var dc = graphics.GetHdc();
                try
                {
                    // Screen coordinates minus the display origin and the hotspot place the cursor
                    // tip correctly: a cursor at (2000, 300) on a display at (1920, 0) with
                    // hotspot (0, 0) draws at (80, 300). A size of 0 uses the cursor's own size,
                    // and 0x0003 draws both mask and image.
                    DrawIconEx(dc, info.Position.X - screen.Left - (int)iconInfo.HotspotX, info.Position.Y - screen.Top - (int)iconInfo.HotspotY, info.Cursor, 0, 0, 0, IntPtr.Zero, 0x0003);
                }
                finally { graphics.ReleaseHdc(dc); }
            }
            finally
            {
                // GetIconInfo creates these bitmaps for the caller, so they are freed even if
                // drawing throws. Color is zero for monochrome cursors.
                if (iconInfo.Mask != IntPtr.Zero) DeleteObject(iconInfo.Mask);
                if (iconInfo.Color != IntPtr.Zero) DeleteObject(iconInfo.Color);
            }
        }
        [StructLayout(LayoutKind.Sequential)] private struct CursorInfo { public int Size, Flags; public IntPtr Cursor; public Point Position; }
        [StructLayout(LayoutKind.Sequential)] private struct IconInfo { public bool Icon; public uint HotspotX, HotspotY; public IntPtr Mask, Color; }
        [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CursorInfo info);
        [DllImport("user32.dll")] private static extern bool GetIconInfo(IntPtr icon, out IconInfo info);
        [DllImport("user32.dll")] private static extern bool DrawIconEx(IntPtr dc, int x, int y, IntPtr icon, int width, int height, uint step, IntPtr brush, uint flags);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr handle);
    }
}
