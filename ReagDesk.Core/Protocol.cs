/*
 * Defines the wire format and its limits. A Packet pairs a MessageType with a payload whose
 * maximum size depends on the type, and control payloads are JSON produced and read through
 * JavaScriptSerializer. RemoteInput checks incoming input events before use. Protocol also
 * generates and normalizes 16-character support codes, validates technician names, and maps relay
 * status words to user messages.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace ReagDesk.Core
{
    /// <summary>
    /// JSON body of every control packet. Version starts at Protocol.Version, and unset fields
    /// serialize with their defaults.
    /// </summary>
    public sealed class ControlMessage
    {
        public int Version { get; set; } = Protocol.Version;
        public string Code { get; set; }
        public string Name { get; set; }
        public string DeviceId { get; set; }
        public bool Accepted { get; set; }
        public bool AllowControl { get; set; }
        public string Status { get; set; }
        public DisplayInfo Display { get; set; }
        public PictureQuality Quality { get; set; }
        public long PingId { get; set; }
    }

    public sealed class RemoteInput
    {
        public InputKind Kind { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Button { get; set; }
        public int Key { get; set; }
        public int Delta { get; set; }
        public string Text { get; set; }

        public void Validate()
        {
            // Coordinates must be in 0–65535 for every kind, even kinds that do not use them.
            // Other fields are checked only for the kinds that use them.
            if (!Enum.IsDefined(typeof(InputKind), Kind) || X < 0 || X > 0xffff || Y < 0 || Y > 0xffff)
                throw new InvalidDataException("Invalid input coordinates or kind.");
            if ((Kind == InputKind.MouseDown || Kind == InputKind.MouseUp) && (Button < 1 || Button > 3))
                throw new InvalidDataException("Invalid mouse button.");
            // Virtual key codes must be 8 to 254. The wheel delta is limited to ±1200. Text may
            // contain CR, LF and tab but no other control characters.
            if ((Kind == InputKind.KeyDown || Kind == InputKind.KeyUp) && (Key < 8 || Key > 0xfe))
                throw new InvalidDataException("Invalid virtual key.");
            if (Kind == InputKind.MouseWheel && (Delta < -1200 || Delta > 1200))
                throw new InvalidDataException("Invalid wheel delta.");
            if (Kind == InputKind.Text && (string.IsNullOrEmpty(Text) || Text.Length > 256 ||
                Text.Any(c => char.IsControl(c) && c != '\r' && c != '\n' && c != '\t')))
                throw new InvalidDataException("Text must contain 1 to 256 printable characters.");
        }
    }

    public sealed class Packet
    {
        public MessageType Type { get; }
        public byte[] Payload { get; }

        public Packet(MessageType type, byte[] payload)
        {
            // The length is checked before anything is stored. A null payload counts as length 0
            // and is kept as an empty array, which Read then rejects because Decode refuses empty
            // input.
            Protocol.ValidateLength(type, payload == null ? 0 : payload.Length);
            Type = type;
            Payload = payload ?? new byte[0];
        }

        public T Read<T>() { return Protocol.Decode<T>(Payload); }

        public static Packet Control(MessageType type, ControlMessage value = null)
        {
            // A default message carries only Version 2 and default values.
            return new Packet(type, Protocol.Encode(value ?? new ControlMessage()));
        }
    }

    public static class Protocol
    {
        public const int Version = 2;
        public const int MaxControlBytes = 8 * 1024;
        public const int MaxFrameBytes = 2 * 1024 * 1024;
        /// <summary>
        /// MaxFramePixels equals 1600×900.
        /// </summary>
        public const int MaxWidth = 1600, MaxHeight = 1600, MaxFramePixels = 1440000;
        /// <summary>
        /// Thirty-two symbols without I, O, 0 or 1. Because 256 is a multiple of 32, value &amp; 31
        /// maps every random byte evenly onto them.
        /// </summary>
        private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        /// <summary>
        /// A new serializer is made for each call, capped at the control size and a nesting depth
        /// of 8.
        /// </summary>
        private static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = MaxControlBytes, RecursionLimit = 8 }; }
        public static byte[] Encode(object value) { return System.Text.Encoding.UTF8.GetBytes(Serializer().Serialize(value)); }
        public static T Decode<T>(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaxControlBytes) throw new InvalidDataException("Invalid JSON size.");
            try
            {
                // The strict UTF-8 decoder throws on malformed bytes instead of replacing them.
                // Serializer and decoding errors are rewrapped as InvalidDataException, and a JSON
                // null is rejected.
                var value = Serializer().Deserialize<T>(new System.Text.UTF8Encoding(false, true).GetString(bytes));
                if (value == null) throw new InvalidDataException("Missing JSON object.");
                return value;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is System.Text.DecoderFallbackException)
            { throw new InvalidDataException("Invalid control message.", ex); }
        }
        public static void ValidateLength(MessageType type, int length)
        {
            // Frames may be up to 2 MB, and every other type up to 8 KB. Undefined type values are
            // rejected.
            if (!Enum.IsDefined(typeof(MessageType), type) || length < 0 || length > (type == MessageType.Frame ? MaxFrameBytes : MaxControlBytes))
                throw new InvalidDataException("Unknown message type or excessive length.");
        }
        public static string NewCode()
        {
            var bytes = new byte[16]; var output = new System.Text.StringBuilder(16);
            using (var random = System.Security.Cryptography.RandomNumberGenerator.Create())
                while (output.Length < 16)
                {
                    random.GetBytes(bytes);
                    foreach (byte value in bytes) { output.Append(Alphabet[value & 31]); if (output.Length == 16) break; }
                }
            return output.ToString();
        }
        public static string NormalizeCode(string value)
        {
            if (value == null || value.Length > 32) throw new InvalidDataException("Enter the 16-character support code.");
            // Dashes and spaces are removed and the rest is uppercased, so "abcd-efgh-jkmn-pqrs"
            // becomes "ABCDEFGHJKMNPQRS". A lowercase o becomes O, which is not in the alphabet,
            // so it is rejected. The raw input may be at most 32 characters.
            var code = value.Replace("-", "").Replace(" ", "").ToUpperInvariant();
            if (code.Length != 16 || code.Any(c => Alphabet.IndexOf(c) < 0)) throw new InvalidDataException("Enter the 16-character support code.");
            return code;
        }
        /// <summary>
        /// Expects a 16-character code and groups it as XXXX-XXXX-XXXX-XXXX.
        /// </summary>
        public static string DisplayCode(string code) { return string.Join("-", Enumerable.Range(0, 4).Select(i => code.Substring(i * 4, 4))); }
        public static string ValidateName(string value)
        {
            // The 40-character limit applies before trimming. Control characters and invisible
            // format characters such as zero-width or direction marks are rejected.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 40 || value.Any(c => char.IsControl(c) || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format))
                throw new InvalidDataException("Use a technician name of 1 to 40 characters.");
            return value.Trim();
        }
        public static string StatusText(string status)
        {
            // Unknown or null status words fall back to the generic closed message.
            switch (status)
            {
                case "unavailable": return "That code is unavailable, expired, or already in use. Ask for a new code.";
                case "declined": return "The client declined the request.";
                case "expired": return "The invitation or approval request expired. Start a new session.";
                case "ended": return "The remote support session has ended.";
                case "busy": return "The relay is at capacity. Please try again shortly.";
                case "protocol": return "The connection was closed because a message was invalid.";
                case "timeout": return "The connection timed out. Check your network and start a new session.";
                case "version": return "Client and relay versions do not match. Install the client provided by your support website.";
                default: return "The connection was closed. Start a new session to reconnect.";
            }
        }
    }
}
