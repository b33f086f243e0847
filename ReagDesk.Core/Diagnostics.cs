/*
 * Holds shared runtime helpers. JsonLog writes each event as one JSON line to the console and/or a
 * file, rotating the file at 5 MB and pausing file writes for 30 seconds after a failure.
 * AsyncPolicy bounds a task with a timeout and retries transient failures with exponential backoff
 * and jitter. RateLimit counts calls in one-second windows measured on the monotonic Stopwatch
 * clock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ReagDesk.Core
{
    /// <summary>
    /// A structured log sink. Only event names, ids and status words are written, never user text.
    /// </summary>
    public interface ILog
    {
        void Write(string level, string eventName, string correlationId, string status, long latencyMs = 0);
    }

    public sealed class JsonLog : ILog
    {
        private readonly string file;
        private readonly bool console;
        private readonly object gate = new object();
        private long retryAfter;

        public JsonLog(string path = null, bool writeConsole = false)
        {
            console = writeConsole;
            // A null or invalid path leaves file as null, which turns file logging off while
            // console output can still work.
            try { file = path == null ? null : Path.GetFullPath(path); }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            { Trace.WriteLine("ReagDesk file logging disabled because its configured path is invalid."); }
        }

        public void Write(string level, string eventName, string correlationId, string status, long latencyMs = 0)
        {
            // Each entry gets a fresh request_id and a UTC round-trip timestamp.
            var value = new Dictionary<string, object>
            {
                ["timestamp"] = DateTime.UtcNow.ToString("o"), ["level"] = level, ["event"] = eventName,
                ["correlation_id"] = correlationId, ["request_id"] = Guid.NewGuid().ToString("N"),
                ["latency_ms"] = latencyMs, ["status"] = status
            };
            string serialized = Encoding.UTF8.GetString(Protocol.Encode(value));
            // The lock keeps concurrent lines from interleaving and guards retryAfter.
            lock (gate)
            {
                if (console)
                {
                    try { Console.WriteLine(serialized); }
                    catch (IOException) { Trace.WriteLine("ReagDesk console log sink unavailable."); }
                }
                if (file == null || Stopwatch.GetTimestamp() < retryAfter) return;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
                    // Once the file passes 5,242,880 bytes, any old archive is deleted and the
                    // current file becomes ".1", so at most two log files exist.
                    if (File.Exists(file) && new FileInfo(file).Length > 5 * 1024 * 1024)
                    {
                        string archive = file + ".1";
                        if (File.Exists(archive)) File.Delete(archive);
                        File.Move(file, archive);
                    }
                    File.AppendAllText(file, serialized + Environment.NewLine);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // retryAfter is in Stopwatch ticks, 30 seconds ahead, so wall-clock changes do
                    // not shorten or extend the pause.
                    retryAfter = Stopwatch.GetTimestamp() + 30 * Stopwatch.Frequency;
                    Trace.WriteLine("ReagDesk log sink unavailable; retrying in 30 seconds.");
                }
            }
        }
    }

    public static class AsyncPolicy
    {
        public static async Task Timeout(Task operation, TimeSpan timeout, Action abort, CancellationToken cancellation = default(CancellationToken))
        {
            using (var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                // A cancelled caller token also ends the delay early and lands here, so abort runs
                // in that case too.
                if (await Task.WhenAny(operation, Task.Delay(timeout, timer.Token)).ConfigureAwait(false) != operation)
                {
                    // abort is expected to unblock the operation, for example by closing its
                    // connection. Observe then absorbs the operation's later exception. Caller
                    // cancellation takes precedence over the timeout exception.
                    abort();
                    Observe(operation);
                    cancellation.ThrowIfCancellationRequested();
                    throw new TimeoutException("The network operation timed out.");
                }
                timer.Cancel();
                // On success the delay is cancelled, and awaiting rethrows any failure of the
                // operation itself.
                await operation.ConfigureAwait(false);
            }
        }

        private static async void Observe(Task task)
        {
            try { await task.ConfigureAwait(false); }
            catch (Exception) { }
        }

        public static async Task<T> Retry<T>(Func<Task<T>> operation, Func<Exception, bool> transient, CancellationToken token,
            int attempts = 3, int baseDelayMs = 250)
        {
            // Attempts must be 1 to 8 and the base delay 0 to 5000 ms.
            if (attempts < 1 || attempts > 8 || baseDelayMs < 0 || baseDelayMs > 5000) throw new ArgumentOutOfRangeException("attempts");
            var random = new Random(Guid.NewGuid().GetHashCode());
            for (int attempt = 0; ; attempt++)
            {
                token.ThrowIfCancellationRequested();
                try { return await operation().ConfigureAwait(false); }
                catch (Exception ex) when (attempt + 1 < attempts && transient(ex) && !token.IsCancellationRequested)
                {
                    // The wait is base·2^attempt, capped at 10 s, plus jitter from 0 to base. With
                    // base 250 and 3 attempts, the waits are 250–500 ms and then 500–750 ms.
                    await Task.Delay(Math.Min(10000, baseDelayMs * (1 << attempt)) + random.Next(0, baseDelayMs + 1), token).ConfigureAwait(false);
                }
            }
        }
    }

    // Fixed-window policy using monotonic time and synchronized state.
    public sealed class RateLimit
    {
        private readonly int limit;
        private long window = Stopwatch.GetTimestamp();
        private int count;
        public RateLimit(int perSecond) { limit = perSecond; }
        /// <summary>
        /// Returns true for the first limit calls in a window. A new window starts at the first
        /// call a full second after the last window start, and the count resets then. With limit 2,
        /// three calls within one second return true, true, false.
        /// </summary>
        public bool Take()
        {
            lock (this)
            {
                long now = Stopwatch.GetTimestamp();
                if (now - window >= Stopwatch.Frequency) { window = now; count = 0; }
                return ++count <= limit;
            }
        }
    }
}
