using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ReagDesk.Core
{
    /// <summary>
    /// Frame, bandwidth and relay latency figures for one session. Every member takes the same lock,
    /// because the receive loop, the heartbeat and the viewer's timer use it at once.
    /// </summary>
    public sealed class SessionStatistics
    {
        private static readonly long Window = 3 * Stopwatch.Frequency;
        private static readonly long PingStale = 10 * Stopwatch.Frequency;
        private readonly object gate = new object();
        private readonly Queue<KeyValuePair<long, int>> recent = new Queue<KeyValuePair<long, int>>();
        private long started, recentBytes, totalFrames, pingSent;
        private long? pendingPing;
        private double? latency;
        private int width, height;

        public void Start()
        {
            lock (gate)
            {
                started = Stopwatch.GetTimestamp();
                recent.Clear();
                recentBytes = totalFrames = 0;
                width = height = 0;
            }
        }

        public void Frame(int payloadBytes, int width, int height)
        {
            lock (gate)
            {
                long now = Stopwatch.GetTimestamp();
                recent.Enqueue(new KeyValuePair<long, int>(now, payloadBytes));
                recentBytes += payloadBytes;
                Prune(now);
                totalFrames++;
                this.width = width;
                this.height = height;
            }
        }

        /// <summary>
        /// False while the previous ping is unanswered and younger than ten seconds, so a slow relay
        /// is not flooded and a late pong is not matched to a newer ping.
        /// </summary>
        public bool BeginPing(long id)
        {
            lock (gate)
            {
                long now = Stopwatch.GetTimestamp();
                if (pendingPing.HasValue && now - pingSent < PingStale) return false;
                pendingPing = id;
                pingSent = now;
                return true;
            }
        }

        public void Pong(long id)
        {
            lock (gate)
            {
                if (pendingPing != id) return;
                latency = (Stopwatch.GetTimestamp() - pingSent) * 1000.0 / Stopwatch.Frequency;
                pendingPing = null;
            }
        }

        public StatisticsSnapshot Sample()
        {
            lock (gate)
            {
                long now = Stopwatch.GetTimestamp();
                Prune(now);
                // Rates are averaged over the last three seconds, or over the session so far when
                // it is younger than that.
                double seconds = started == 0 ? 0 : Math.Min(Window, now - started) / (double)Stopwatch.Frequency;
                return new StatisticsSnapshot
                {
                    Duration = started == 0 ? TimeSpan.Zero : TimeSpan.FromSeconds((now - started) / (double)Stopwatch.Frequency),
                    FramesPerSecond = seconds > 0 ? recent.Count / seconds : 0,
                    KilobytesPerSecond = seconds > 0 ? recentBytes / 1024.0 / seconds : 0,
                    RelayLatencyMs = latency,
                    Width = width,
                    Height = height,
                    TotalFrames = totalFrames
                };
            }
        }

        private void Prune(long now)
        {
            while (recent.Count > 0 && now - recent.Peek().Key > Window)
                recentBytes -= recent.Dequeue().Value;
        }
    }
}
