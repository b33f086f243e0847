/*
 * Checks the core services against fixed inputs: session statistics, relay address rules,
 * certificate pin form, the loopback browser sign-in, the computer identity file, the JSON line
 * log, the retry and timeout policies, and the rate limit. The sign-in tests reach BrowserSignIn's
 * local listener over HTTP through Callback, which returns the status code even for error replies,
 * while the awaited sign-in task runs alongside.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using ReagDesk.Core;
using Xunit;

namespace ReagDesk.Tests
{
    public class CoreServiceTests
    {
        [Fact]
        public void StatisticsCountFramesAndMatchOnlyTheSentPing()
        {
            var statistics = new SessionStatistics();
            // Before Start and before any frame, a sample has zero width and no latency.
            var empty = statistics.Sample();
            Assert.Equal(0, empty.Width);
            Assert.Null(empty.RelayLatencyMs);
            statistics.Start();
            statistics.Frame(2048, 1600, 900);
            statistics.Frame(2048, 1280, 720);
            // Only one ping may be outstanding: BeginPing(2) is refused while ping 1 waits, and
            // Pong(2) is ignored because it names a different ping.
            Assert.True(statistics.BeginPing(1));
            Assert.False(statistics.BeginPing(2));
            statistics.Pong(2);
            Assert.Null(statistics.Sample().RelayLatencyMs);
            statistics.Pong(1);
            // Pong(1) completes the pending ping, so a new ping may begin and the sample now
            // carries a latency.
            Assert.True(statistics.BeginPing(3));
            var sample = statistics.Sample();
            Assert.NotNull(sample.RelayLatencyMs);
            Assert.Equal(2, sample.TotalFrames);
            // Width and height come from the last frame, 1280 by 720, while TotalFrames counts
            // both frames.
            Assert.Equal(1280, sample.Width);
            Assert.Equal(720, sample.Height);
            Assert.True(sample.FramesPerSecond > 0 && sample.KilobytesPerSecond > 0);
        }

        [Fact]
        public void RelayEndpointFollowsTheSignInAddressRule()
        {
            // Surrounding spaces are trimmed, the https site becomes a wss address, and relay is
            // appended to its path. http is refused for support.example but accepted for
            // localhost, where it becomes ws.
            Assert.Equal("wss://support.example/relay", RelayEndpoint.Parse(" https://support.example ").AbsoluteUri);
            Assert.Equal("wss://support.example/desk/relay", RelayEndpoint.Parse("https://support.example/desk/").AbsoluteUri);
            Assert.Equal("ws://localhost:5080/relay", RelayEndpoint.Parse("http://localhost:5080/").AbsoluteUri);
            // http to a public host, other schemes, a bare host name, the empty string and null
            // all throw ArgumentException.
            foreach (var bad in new[] { "http://support.example", "ftp://localhost/", "support.example", "", null })
                Assert.Throws<ArgumentException>(() => RelayEndpoint.Parse(bad));
        }

        [Fact]
        public void CertificatePinsAreNormalized()
        {
            // Colons and spaces are removed and hex digits are lowercased, so 32 "aB" pairs become
            // 64 characters of "ab".
            Assert.Equal(string.Concat(Enumerable.Repeat("ab", 32)), WireConnection.NormalizePin(" " + string.Join(":", Enumerable.Repeat("aB", 32))));
            // 63 characters, a non-hex letter and null are all refused.
            Assert.Throws<InvalidDataException>(() => WireConnection.NormalizePin(new string('a', 63)));
            Assert.Throws<InvalidDataException>(() => WireConnection.NormalizePin(new string('g', 64)));
            Assert.Throws<InvalidDataException>(() => WireConnection.NormalizePin(null));
        }

        static int Callback(BrowserSignIn signIn, string query)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + signIn.Port + "/reagdesk-signin/?" + query);
            try { using (var response = (HttpWebResponse)request.GetResponse()) return (int)response.StatusCode; }
            catch (WebException ex) when (ex.Response != null) { return (int)((HttpWebResponse)ex.Response).StatusCode; }
        }

        [Fact]
        public async Task BrowserSignInTakesOnlyItsOwnStatesCode()
        {
            using (var signIn = new BrowserSignIn())
            {
                var site = new Uri("https://support.example/");
                // The authorization address carries the challenge, and a site without HTTPS is
                // refused.
                Assert.Contains("challenge=" + signIn.Challenge, signIn.AuthorizationUri(site).Query);
                Assert.Throws<ArgumentException>(() => signIn.AuthorizationUri(new Uri("http://support.example/")));
                // Started first and awaited last, so the callbacks below are answered while the
                // wait is pending; Task.Run keeps each blocking request off the test's thread.
                var wait = signIn.WaitAsync(CancellationToken.None);
                // A wrong state gets 400 and does not end the wait; only the matching state
                // completes it, with its code.
                Assert.Equal(400, await Task.Run(() => Callback(signIn, "state=wrong&code=abc")));
                Assert.Equal(200, await Task.Run(() => Callback(signIn, "state=" + signIn.State + "&code=Good_code-1")));
                Assert.Equal("Good_code-1", await wait);
            }
        }

        [Fact]
        public async Task BrowserSignInReportsPendingAccountsAndTimeouts()
        {
            using (var signIn = new BrowserSignIn())
            {
                var wait = signIn.WaitAsync(CancellationToken.None);
                // An error with the right state still answers the browser with 200, but the wait
                // fails with an InvalidOperationException whose message begins with the approval
                // notice.
                Assert.Equal(200, await Task.Run(() => Callback(signIn, "state=" + signIn.State + "&error=account_pending")));
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => wait);
                Assert.StartsWith("Waiting for administrator approval", error.Message);
            }
            using (var signIn = new BrowserSignIn())
                await Assert.ThrowsAsync<TimeoutException>(() => signIn.WaitAsync(CancellationToken.None, TimeSpan.FromMilliseconds(100)));
        }

        [Fact]
        public async Task ComputerIdentityIsKeptAndACorruptFileIsNotReplaced()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string path = Path.Combine(folder, "computer-id.txt");
            // The folder does not exist yet, so this first call creates it along with a new
            // identity.
            string first = await ComputerIdentity.ReadOrCreateAsync(path);
            // Normalize folds case, so the upper-cased identity maps back to the stored form.
            Assert.Equal(first, ComputerIdentity.Normalize(first.ToUpperInvariant()));
            Assert.Equal(first, await ComputerIdentity.ReadOrCreateAsync(path));
            File.WriteAllText(path, "not an id");
            // A corrupt file yields null and is left as it was rather than overwritten.
            Assert.Null(await ComputerIdentity.ReadOrCreateAsync(path));
            Assert.Equal("not an id", File.ReadAllText(path));
            Assert.Throws<InvalidDataException>(() => ComputerIdentity.Normalize(new string('0', 32)));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void JsonLogWritesOneObjectPerLine()
        {
            // The log's folder does not exist beforehand, and the first Write still succeeds.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "client.jsonl");
            ILog log = new JsonLog(path);
            log.Write("INFO", "session_started", "abc", "control");
            // The fifth argument is stored as latency_ms and the third as correlation_id, with
            // each object on its own line.
            log.Write("WARN", "session_failed", "abc", "IOException", 12);
            var lines = File.ReadAllLines(path);
            Assert.Equal(2, lines.Length);
            var entry = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(lines[1]);
            Assert.Equal("session_failed", entry["event"]);
            Assert.Equal(12, entry["latency_ms"]);
            Assert.Equal("abc", entry["correlation_id"]);
            // Write with an unusable path must return without throwing.
            new JsonLog("bad\0path").Write("INFO", "ignored", "x", "ok");
            Directory.Delete(Path.GetDirectoryName(path), true);
        }

        [Fact]
        public async Task RetryRepeatsOnlyTransientFailures()
        {
            int calls = 0;
            // With IOException treated as transient, the two failures are retried and the third
            // call returns 3.
            Assert.Equal(3, await AsyncPolicy.Retry(() => ++calls < 3 ? throw new IOException() : Task.FromResult(calls), e => e is IOException, CancellationToken.None, 3, 1));
            calls = 0;
            // InvalidDataException does not match the filter, so it escapes after a single call.
            await Assert.ThrowsAsync<InvalidDataException>(() => AsyncPolicy.Retry<int>(() => { calls++; throw new InvalidDataException(); }, e => e is IOException, CancellationToken.None, 3, 1));
            Assert.Equal(1, calls);
            // When every attempt fails, the last IOException itself is rethrown.
            await Assert.ThrowsAsync<IOException>(() => AsyncPolicy.Retry<int>(() => throw new IOException(), e => true, CancellationToken.None, 2, 1));
            // Passing 9 as the fourth argument throws ArgumentOutOfRangeException.
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => AsyncPolicy.Retry(() => Task.FromResult(1), e => true, CancellationToken.None, 9));
        }

        [Fact]
        public async Task TimeoutAbortsTheSlowOperation()
        {
            bool aborted = false;
            // The 5-second delay outlasts the 50 ms limit, so Timeout throws TimeoutException and
            // runs the abort action.
            await Assert.ThrowsAsync<TimeoutException>(() => AsyncPolicy.Timeout(Task.Delay(5000), TimeSpan.FromMilliseconds(50), () => aborted = true));
            Assert.True(aborted);
            aborted = false;
            // A task that has already finished returns without running the abort action.
            await AsyncPolicy.Timeout(Task.CompletedTask, TimeSpan.FromSeconds(5), () => aborted = true);
            Assert.False(aborted);
        }

        [Fact]
        public void RateLimitGrantsOnlyTheLimitPerWindow()
        {
            // Two takes succeed and the third is refused within the same window; a limit of 0
            // refuses even the first.
            var limit = new RateLimit(2);
            Assert.True(limit.Take());
            Assert.True(limit.Take());
            Assert.False(limit.Take());
            Assert.False(new RateLimit(0).Take());
        }
    }
}
