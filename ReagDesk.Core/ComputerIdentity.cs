/*
 * Provides a per-machine identifier stored as 32 hex characters in computer-id.txt under the local
 * application data ReagDesk folder. The file is read, or created when empty, once per process
 * through a Lazy task, so every later call reuses the same result, including a null one.
 * CurrentAsync waits at most two seconds for that task and logs and returns null on timeout or
 * failure. ReadOrCreateAsync admits one reader at a time, retries I/O failures, and turns file
 * errors into null.
 */
using System;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ReagDesk.Core
{
    public static class ComputerIdentity
    {
        private static readonly SemaphoreSlim reads = new SemaphoreSlim(1, 1);
        private static readonly Lazy<Task<string>> saved = new Lazy<Task<string>>(() => ReadOrCreateAsync(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ReagDesk", "computer-id.txt")));

        public static async Task<string> CurrentAsync(ILog log, string correlationId, CancellationToken token)
        {
            var operation = saved.Value;
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The delay only bounds this caller's wait. The read keeps running in the
                // background, and later calls await the same task. Cancelling deadline afterwards
                // stops the pending delay.
                if (await Task.WhenAny(operation, Task.Delay(2000, deadline.Token)).ConfigureAwait(false) != operation)
                {
                    // A cancelled caller gets an exception rather than a logged timeout.
                    token.ThrowIfCancellationRequested();
                    log.Write("WARN", "computer_identity_unavailable", correlationId, "timeout");
                    return null;
                }
                deadline.Cancel();
            }
            token.ThrowIfCancellationRequested();
            string value = await operation.ConfigureAwait(false);
            if (value == null) log.Write("WARN", "computer_identity_unavailable", correlationId, "unidentified");
            return value;
        }

        public static string Normalize(string value)
        {
            if (value == null) return null;
            Guid parsed;
            // Accepts only 32 hex digits that are not all zero, and returns them lowercased. Null
            // passes through unchanged.
            if (value.Length != 32 || !Guid.TryParseExact(value, "N", out parsed) || parsed == Guid.Empty)
                throw new InvalidDataException("Invalid computer identifier.");
            return parsed.ToString("N");
        }

        public static async Task<string> ReadOrCreateAsync(string path)
        {
            // If another read holds the semaphore for more than two seconds, this call gives up
            // with null without touching the file.
            if (!await reads.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false)) return null;
            try
            {
                // Up to five attempts, retrying only IOException, for example while another
                // process holds the file opened with FileShare.None. The waits are roughly 50–100,
                // 100–150, 200–250 and 400–450 ms.
                return await AsyncPolicy.Retry(() => Task.Run(() => ReadOrCreate(path)),
                    error => error is IOException, CancellationToken.None, 5, 50).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException ||
                ex is UnauthorizedAccessException || ex is SecurityException) { return null; }
            finally { reads.Release(); }
        }

        private static string ReadOrCreate(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                // An empty file, whether new or truncated, gets a fresh identifier, which is
                // flushed through to disk before returning.
                if (stream.Length == 0)
                {
                    string value = Guid.NewGuid().ToString("N");
                    var bytes = Encoding.ASCII.GetBytes(value); stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                    return value;
                }
                // A file of any other length fails with InvalidDataException. That exception is
                // not retried, and the file is left as it is.
                if (stream.Length != 32) throw new InvalidDataException("Invalid stored computer identifier.");
                var stored = new byte[32]; int offset = 0;
                while (offset < stored.Length)
                {
                    int read = stream.Read(stored, offset, stored.Length - offset);
                    if (read == 0) throw new EndOfStreamException();
                    offset += read;
                }
                return Normalize(Encoding.ASCII.GetString(stored));
            }
        }
    }
}
