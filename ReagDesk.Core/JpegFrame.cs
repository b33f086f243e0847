/*
 * Checks a JPEG frame and reads its size before it is used. The code walks marker segments from
 * the start-of-image marker and accepts only a single 8-bit baseline SOF0 header within Protocol's
 * width, height and pixel limits. It stops at the start of scan, which must come after that
 * header, and the data must end with the end-of-image marker. Any other layout throws
 * InvalidDataException.
 */
using System.IO;

namespace ReagDesk.Core
{
    public static class JpegFrame
    {
        public static void Inspect(byte[] jpeg, out int width, out int height)
        {
            width = height = 0;
            if (jpeg == null || jpeg.Length < 16 || jpeg.Length > Protocol.MaxFrameBytes || jpeg[0] != 0xff || jpeg[1] != 0xd8)
                throw new InvalidDataException("Invalid JPEG frame.");
            int offset = 2;
            while (offset + 3 < jpeg.Length)
            {
                if (jpeg[offset++] != 0xff) throw new InvalidDataException("Invalid JPEG marker.");
                while (offset < jpeg.Length && jpeg[offset] == 0xff) offset++;
                if (offset >= jpeg.Length) break;
                byte marker = jpeg[offset++];
                // End-of-image or truncation before any scan falls through to the final "required"
                // error.
                if (marker == 0xd9 || offset + 2 > jpeg.Length) break;
                // The segment length is big-endian and includes its own two bytes, which is why
                // offset then advances by exactly length.
                int length = (jpeg[offset] << 8) | jpeg[offset + 1];
                if (length < 2 || length > jpeg.Length - offset) throw new InvalidDataException("Invalid JPEG segment length.");
                if (marker == 0xda)
                {
                    // Scan data is not parsed. A frame header must have been seen, and the buffer
                    // must end with FF D9.
                    if (width > 0 && height > 0 && jpeg[jpeg.Length - 2] == 0xff && jpeg[jpeg.Length - 1] == 0xd9)
                        return;
                    throw new InvalidDataException("Incomplete JPEG frame.");
                }
                if (marker == 0xc0)
                {
                    // A second SOF0 or a precision other than 8 bits is rejected. The header
                    // stores height before width.
                    if (width != 0 || length < 11 || jpeg[offset + 2] != 8)
                        throw new InvalidDataException("Unsupported JPEG frame.");
                    height = (jpeg[offset + 3] << 8) | jpeg[offset + 4];
                    width = (jpeg[offset + 5] << 8) | jpeg[offset + 6];
                    // For example, 1600×900 equals MaxFramePixels exactly and passes, while
                    // 1600×1600 fails the pixel limit.
                    if (width <= 0 || height <= 0 || width > Protocol.MaxWidth || height > Protocol.MaxHeight ||
                        (long)width * height > Protocol.MaxFramePixels)
                        throw new InvalidDataException("JPEG dimensions exceed the supported screen size.");
                }
                else if (marker >= 0xc1 && marker <= 0xcf && marker != 0xc4 && marker != 0xc8 && marker != 0xcc)
                    throw new InvalidDataException("Only baseline JPEG is supported.");
                offset += length;
            }
            throw new InvalidDataException("A baseline JPEG frame is required.");
        }
    }
}
