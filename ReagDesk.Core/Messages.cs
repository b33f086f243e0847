using System.IO;
using System.Linq;

namespace ReagDesk.Core
{
    /// <summary>
    /// The first byte of every packet on the wire. The values are part of the relay protocol.
    /// </summary>
    public enum MessageType : byte
    {
        CreateSession = 1,
        CreatePin = 2,
        JoinSession = 3,
        JoinRequest = 4,
        JoinResponse = 5,
        Accepted = 6,
        ControlChanged = 7,
        QualityChanged = 8,
        Frame = 9,
        Input = 10,
        Ping = 11,
        Pong = 12,
        SessionEnded = 13,
        Error = 14
    }

    public enum InputKind
    {
        MouseMove,
        MouseDown,
        MouseUp,
        MouseWheel,
        KeyDown,
        KeyUp,
        Text,
        Release,
        Slow
    }

    /// <summary>
    /// In the order the viewer lists them, from the least bandwidth to the most detail.
    /// </summary>
    public enum PictureQuality
    {
        Economy,
        Balanced,
        Sharp
    }

    /// <summary>
    /// The screen that the sharing side offers, as the technician and the consent dialog see it.
    /// </summary>
    public sealed class DisplayInfo
    {
        public string Label { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public void Validate()
        {
            // The label is shown in the viewer's status line, so control characters are refused.
            if (string.IsNullOrWhiteSpace(Label) || Label.Length > 128 || Label.Any(char.IsControl))
                throw new InvalidDataException("Invalid display label.");
            if (Width < 1 || Width > 0xffff || Height < 1 || Height > 0xffff)
                throw new InvalidDataException("Invalid display size.");
        }
    }
}
