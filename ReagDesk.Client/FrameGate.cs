using System.Linq;

namespace ReagDesk.Client
{
    /// <summary>
    /// Skips a captured frame that is byte for byte the one sent before, so a still screen costs no
    /// bandwidth.
    /// </summary>
    public sealed class FrameGate
    {
        private byte[] last;

        public bool ShouldSend(byte[] frame)
        {
            if (last != null && last.Length == frame.Length && last.SequenceEqual(frame)) return false;
            last = frame;
            return true;
        }
    }
}
