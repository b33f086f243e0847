/*
 * Checks the shared protocol rules with fixed inputs: the support code format, technician names,
 * status texts, remote input ranges, packet types and lengths, control message encoding, display
 * descriptions, JPEG inspection and video profile sizing. Jpeg produces a real solid-colour JPEG
 * of any size with System.Drawing, so inspection and fitting run against genuine encoder output.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using ReagDesk.Core;
using Xunit;

namespace ReagDesk.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// The returned image is exactly width by height; the tests rely on that size, not on its
        /// pixels.
        /// </summary>
        internal static byte[] Jpeg(int width, int height)
        {
            using (var image = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                // The Graphics is disposed before Save, so drawing has finished when the image is
                // encoded.
                using (var graphics = Graphics.FromImage(image)) graphics.Clear(Color.SteelBlue);
                image.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }

        [Fact]
        public void SupportCodesRoundTripThroughTheirDisplayForm()
        {
            string code = Protocol.NewCode();
            // The display form is upper case with dashes; lower-casing it and normalizing again
            // gives back the original code.
            Assert.Equal(code, Protocol.NormalizeCode(Protocol.DisplayCode(code).ToLowerInvariant()));
            // Spaces and dashes are both accepted as separators and lower case is folded, giving
            // four dash-separated groups of four.
            Assert.Equal("ABCD-EFGH-JKLM-NPQR", Protocol.DisplayCode(Protocol.NormalizeCode("abcd efgh-jklm npqr")));
            // I, O, 0 and 1 are not in the alphabet; a code must have sixteen symbols.
            Assert.Throws<InvalidDataException>(() => Protocol.NormalizeCode("ABCDEFGHJKLMNPQI"));
            // Fifteen symbols and null are refused just like a symbol outside the alphabet.
            Assert.Throws<InvalidDataException>(() => Protocol.NormalizeCode("ABCDEFGHJKLMNPQ"));
            Assert.Throws<InvalidDataException>(() => Protocol.NormalizeCode(null));
        }

        [Fact]
        public void TechnicianNamesAreTrimmedAndBounded()
        {
            // Surrounding spaces are trimmed before the checks.
            Assert.Equal("Ana", Protocol.ValidateName("  Ana "));
            // 41 characters is one more than the 1 to 40 the main window asks for.
            Assert.Throws<InvalidDataException>(() => Protocol.ValidateName(new string('a', 41)));
            // A zero-width space inside the name is refused, and so is a name that is blank after
            // trimming.
            Assert.Throws<InvalidDataException>(() => Protocol.ValidateName("A\u200Bna"));
            Assert.Throws<InvalidDataException>(() => Protocol.ValidateName(" "));
        }

        [Fact]
        public void StatusTextsFallBackToAGenericMessage()
        {
            Assert.Equal("The client declined the request.", Protocol.StatusText("declined"));
            Assert.StartsWith("That code is unavailable", Protocol.StatusText("unavailable"));
            // An unknown status and null give the same generic text.
            Assert.Equal(Protocol.StatusText(null), Protocol.StatusText("something else"));
        }

        [Fact]
        public void RemoteInputValidationFollowsEachKindsRules()
        {
            // Edge values pass: button 3, X at 65535, Y at 0, a wheel delta of -1200, and text
            // containing CR, LF and tab.
            new RemoteInput { Kind = InputKind.MouseDown, Button = 3, X = 65535, Y = 0 }.Validate();
            new RemoteInput { Kind = InputKind.MouseWheel, Delta = -1200 }.Validate();
            new RemoteInput { Kind = InputKind.Text, Text = "line\r\nnext\t" }.Validate();
            // Each case breaks one rule: X one over 65535, an undefined kind, button 0, keys 7 and
            // 255, a delta one over 1200, empty text, a BEL control character, and 257 characters.
            foreach (var bad in new[]
            {
                new RemoteInput { Kind = InputKind.MouseMove, X = 65536 },
                new RemoteInput { Kind = (InputKind)99 },
                new RemoteInput { Kind = InputKind.MouseUp, Button = 0 },
                new RemoteInput { Kind = InputKind.KeyDown, Key = 7 },
                new RemoteInput { Kind = InputKind.KeyUp, Key = 255 },
                new RemoteInput { Kind = InputKind.MouseWheel, Delta = 1201 },
                new RemoteInput { Kind = InputKind.Text, Text = "" },
                new RemoteInput { Kind = InputKind.Text, Text = "bell\a" },
                new RemoteInput { Kind = InputKind.Text, Text = new string('x', 257) }
            })
                Assert.Throws<InvalidDataException>(() => bad.Validate());
        }

        [Fact]
        public void PacketsCheckTypeAndLengthBeforeTheyExist()
        {
            // The exact maximum frame length passes and one byte more does not.
            Protocol.ValidateLength(MessageType.Frame, Protocol.MaxFrameBytes);
            Assert.Throws<InvalidDataException>(() => Protocol.ValidateLength(MessageType.Frame, Protocol.MaxFrameBytes + 1));
            // The Packet constructor applies the same checks, refusing an oversized control
            // payload and the undefined type 15.
            Assert.Throws<InvalidDataException>(() => new Packet(MessageType.Ping, new byte[Protocol.MaxControlBytes + 1]));
            Assert.Throws<InvalidDataException>(() => new Packet((MessageType)15, null));
            Assert.Throws<InvalidDataException>(() => Protocol.ValidateLength(MessageType.Error, -1));
            // A null payload becomes an empty array rather than staying null.
            Assert.Empty(new Packet(MessageType.Frame, null).Payload);
        }

        [Fact]
        public void ControlMessagesRoundTripWithVersionTwo()
        {
            // Packet.Control fills in version 2, and reading the packet back keeps every field.
            var packet = Packet.Control(MessageType.Accepted, new ControlMessage
            {
                AllowControl = true, Quality = PictureQuality.Sharp,
                Display = new DisplayInfo { Label = "Display 1", Width = 1920, Height = 1080 }
            });
            var read = packet.Read<ControlMessage>();
            Assert.Equal(2, read.Version);
            Assert.True(read.AllowControl);
            Assert.Equal(PictureQuality.Sharp, read.Quality);
            Assert.Equal(1080, read.Display.Height);
            // A control packet built without a message still decodes to a message with version 2.
            Assert.Equal(2, Packet.Control(MessageType.Ping).Read<ControlMessage>().Version);
            // The JSON literal null and a malformed byte sequence are both refused with
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => Protocol.Decode<ControlMessage>(Encoding.UTF8.GetBytes("null")));
            Assert.Throws<InvalidDataException>(() => Protocol.Decode<ControlMessage>(new byte[] { 0x7b, 0xff, 0x7d }));
        }

        [Fact]
        public void DisplayInfoRefusesBadLabelsAndSizes()
        {
            // Width 1 and height 65535 are accepted as edge values.
            new DisplayInfo { Label = "Display 1", Width = 1, Height = 65535 }.Validate();
            // A newline in the label, a null label, a 129-character label and a zero width are
            // each refused.
            Assert.Throws<InvalidDataException>(() => new DisplayInfo { Label = "a\nb", Width = 10, Height = 10 }.Validate());
            Assert.Throws<InvalidDataException>(() => new DisplayInfo { Label = null, Width = 10, Height = 10 }.Validate());
            Assert.Throws<InvalidDataException>(() => new DisplayInfo { Label = new string('a', 129), Width = 10, Height = 10 }.Validate());
            Assert.Throws<InvalidDataException>(() => new DisplayInfo { Label = "Display", Width = 0, Height = 10 }.Validate());
        }

        [Fact]
        public void JpegInspectionReadsBaselineSizeAndRefusesTheRest()
        {
            var jpeg = Jpeg(64, 48);
            // Inspect reports the encoded size, 64 by 48.
            JpegFrame.Inspect(jpeg, out int width, out int height);
            Assert.Equal(64, width);
            Assert.Equal(48, height);
            // 1600 by 1000 is refused, while 1600 by 900 passes in the profile test below.
            Assert.Throws<InvalidDataException>(() => JpegFrame.Inspect(Jpeg(1600, 1000), out width, out height));
            // Dropping the two bytes that end a JPEG file leaves it truncated, and it is refused.
            var truncated = new byte[jpeg.Length - 2];
            Array.Copy(jpeg, truncated, truncated.Length);
            Assert.Throws<InvalidDataException>(() => JpegFrame.Inspect(truncated, out width, out height));
            Assert.Throws<InvalidDataException>(() => JpegFrame.Inspect(Encoding.ASCII.GetBytes("not a jpeg image at all"), out width, out height));
        }

        [Fact]
        public void VideoProfilesFitScreensIntoWhatJpegFrameAccepts()
        {
            // Sharp scales 1920 by 1080 down to 1600 by 900, keeping the 16:9 shape, and Inspect
            // accepts the result.
            VideoProfile.For(PictureQuality.Sharp).Fit(1920, 1080, out int width, out int height);
            Assert.Equal(new Size(1600, 900), new Size(width, height));
            JpegFrame.Inspect(Jpeg(width, height), out width, out height);
            // For 1920 by 1200 only the limits are asserted: an area of at most MaxFramePixels and
            // a width of at most MaxWidth.
            VideoProfile.For(PictureQuality.Sharp).Fit(1920, 1200, out width, out height);
            Assert.True((long)width * height <= Protocol.MaxFramePixels && width <= Protocol.MaxWidth);
            // Economy fits 1920 by 1080 into 1280 by 720.
            VideoProfile.For(PictureQuality.Economy).Fit(1920, 1080, out width, out height);
            Assert.Equal(new Size(1280, 720), new Size(width, height));
            // A screen already within the limits, 800 by 600, keeps its size under Balanced.
            VideoProfile.For(PictureQuality.Balanced).Fit(800, 600, out width, out height);
            Assert.Equal(new Size(800, 600), new Size(width, height));
            // Economy runs at fewer frames per second than Sharp, and the undefined quality value
            // 3 is refused.
            Assert.True(VideoProfile.For(PictureQuality.Economy).FramesPerSecond < VideoProfile.For(PictureQuality.Sharp).FramesPerSecond);
            Assert.Throws<InvalidDataException>(() => VideoProfile.For((PictureQuality)3));
        }
    }
}
