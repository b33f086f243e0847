/*
 * Read-only figures for a session: duration, frame and data rates, optional relay latency, frame
 * size and frame count, with setters internal to the assembly.
 */
using System;

namespace ReagDesk.Core
{
    public sealed class StatisticsSnapshot
    {
        public TimeSpan Duration { get; internal set; }
        public double FramesPerSecond { get; internal set; }
        public double KilobytesPerSecond { get; internal set; }
        public double? RelayLatencyMs { get; internal set; }
        public int Width { get; internal set; }
        public int Height { get; internal set; }
        public long TotalFrames { get; internal set; }
    }
}
