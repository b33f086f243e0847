/*
 * Runs a one-shot local HTTP listener that catches the browser's redirect after a web sign-in and
 * hands back the authorization code. The constructor binds a free loopback port. AuthorizationUri
 * builds the sign-in address carrying the challenge, state and port. WaitAsync then accepts
 * connections, reads each request header, checks it with Parse, answers with Respond, and returns
 * the code or throws. Verifier and State are random and fixed for each instance. WaitAsync stops
 * the listener when it ends, and Dispose cancels a pending wait.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ReagDesk.Core
{
    public sealed class BrowserSignIn : IDisposable
    {
        private readonly TcpListener listener;
        private readonly CancellationTokenSource closed = new CancellationTokenSource();

        public int Port { get; }
        /// <summary>
        /// 32 random bytes become 64 lowercase hex characters, and they stay fixed for this
        /// instance. State is made the same way.
        /// </summary>
        public string Verifier { get; } = Secret();
        public string State { get; } = Secret();
        public string Challenge
        {
            get
            {
                // Base64url form of the SHA-256 of the verifier's ASCII bytes, with padding
                // stripped: the 32-byte hash gives 44 Base64 characters ending in one '=', which
                // leaves 43.
                using (var sha = SHA256.Create())
                    return Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(Verifier)))
                        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        public BrowserSignIn()
        {
            // Port 0 lets the OS choose a free port, which is read back below. Exclusive use is
            // set before Start because it must be set before the socket binds. Start(4) allows a
            // backlog of four pending connections.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Server.ExclusiveAddressUse = true;
            listener.Start(4);
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static string Secret()
        {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            // BitConverter gives "AB-CD-..." form, so the dashes are removed and the result is
            // lowercased.
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        public Uri AuthorizationUri(Uri site)
        {
            if (!site.IsAbsoluteUri || site.Scheme != "https" && (site.Scheme != "http" || !site.IsLoopback))
                throw new ArgumentException("Use an HTTPS support website.");
            return new Uri(site, "auth/desktop?challenge=" + Challenge + "&state=" + State +
                "&port=" + Port.ToString(CultureInfo.InvariantCulture));
        }

        public async Task<string> WaitAsync(CancellationToken cancellation, TimeSpan? timeout = null)
        {
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation, closed.Token))
            {
                // The overall deadline defaults to five minutes and is linked to both the caller's
                // token and Dispose. When it fires, the registration stops the listener, which
                // makes a pending AcceptTcpClientAsync fail, and that failure is what ends the
                // wait.
                deadline.CancelAfter(timeout ?? TimeSpan.FromMinutes(5));
                using (deadline.Token.Register(listener.Stop))
                try
                {
                    // At most 64 connections are examined. Each invalid request gets a 400 page
                    // and the loop moves to the next connection.
                    for (int attempt = 0; attempt < 64; attempt++)
                    {
                        deadline.Token.ThrowIfCancellationRequested();
                        using (var client = await listener.AcceptTcpClientAsync().ConfigureAwait(false))
                        using (var request = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token))
                        using (request.Token.Register(client.Close))
                        {
                            // Each connection has five seconds. When that runs out, the
                            // registration above closes the client, which aborts a stalled read or
                            // write.
                            request.CancelAfter(TimeSpan.FromSeconds(5));
                            try
                            {
                                var stream = client.GetStream();
                                var header = await ReadHeader(stream, request.Token).ConfigureAwait(false);
                                string result = Parse(header);
                                await Respond(stream, result, request.Token).ConfigureAwait(false);
                                // A null result means the request was rejected, so keep listening.
                                // An error result is thrown only after its page has been sent, so
                                // the browser tab also shows the message.
                                if (result == null) continue;
                                if (result.StartsWith("error:", StringComparison.Ordinal))
                                    throw new InvalidOperationException(ErrorText(result.Substring(6)));
                                return result;
                            }
                            catch (Exception ex) when (ex is IOException || ex is SocketException ||
                                ex is ObjectDisposedException || ex is OperationCanceledException)
                            {
                                // Failures of one connection, including its own five-second limit,
                                // are skipped unless the overall deadline has fired.
                                deadline.Token.ThrowIfCancellationRequested();
                                continue;
                            }
                        }
                    }
                    throw new InvalidOperationException("Too many invalid browser callbacks. Close this window and sign in again.");
                }
                catch (Exception ex) when (deadline.IsCancellationRequested &&
                    (ex is OperationCanceledException || ex is SocketException || ex is ObjectDisposedException))
                {
                    // The checks run in this order: caller cancellation first, then disposal
                    // through the closed token, and only otherwise a timeout.
                    cancellation.ThrowIfCancellationRequested();
                    closed.Token.ThrowIfCancellationRequested();
                    throw new TimeoutException("Sign-in timed out. Close this window and sign in again.");
                }
                finally { listener.Stop(); }
            }
        }

        /// <summary>
        /// Reads one byte at a time so nothing past the blank line that ends the headers is
        /// consumed. Returns null if the peer closes first or if 8192 bytes arrive without CR LF CR
        /// LF.
        /// </summary>
        private static async Task<string> ReadHeader(NetworkStream stream, CancellationToken token)
        {
            var bytes = new byte[8192];
            int length = 0;
            while (length < bytes.Length)
            {
                int read = await stream.ReadAsync(bytes, length, 1, token).ConfigureAwait(false);
                if (read == 0) return null;
                length += read;
                if (length >= 4 && bytes[length - 4] == 13 && bytes[length - 3] == 10 &&
                    bytes[length - 2] == 13 && bytes[length - 1] == 10)
                    return Encoding.ASCII.GetString(bytes, 0, length);
            }
            return null;
        }

        private string Parse(string header)
        {
            if (header == null) return null;
            var lines = header.Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] request = lines[0].Split(' ');
            // The request line must be exactly three space-separated parts: GET, a target under
            // /reagdesk-signin/?, and HTTP/1.1.
            if (request.Length != 3 || request[0] != "GET" || request[2] != "HTTP/1.1" ||
                !request[1].StartsWith("/reagdesk-signin/?", StringComparison.Ordinal)) return null;
            string expected = "127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture);
            int hosts = 0;
            foreach (string line in lines)
                if (line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
                { if (line.Substring(5).Trim() != expected) return null; hosts++; }
            if (hosts != 1) return null;
            var values = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                // Each pair must have a non-empty key before '='. Keys and values are
                // percent-decoded, where '+' stays '+', and a repeated key rejects the whole
                // request. An empty query gives one empty pair, which also fails.
                foreach (string pair in request[1].Substring(request[1].IndexOf('?') + 1).Split('&'))
                {
                    int split = pair.IndexOf('=');
                    if (split < 1) return null;
                    string key = Uri.UnescapeDataString(pair.Substring(0, split));
                    if (values.ContainsKey(key)) return null;
                    values.Add(key, Uri.UnescapeDataString(pair.Substring(split + 1)));
                }
            }
            catch (UriFormatException) { return null; }
            string callbackState;
            // Exactly two keys are allowed and one must be a matching state, so the only accepted
            // shapes are state plus error, or state plus code.
            if (!values.TryGetValue("state", out callbackState) || callbackState != State || values.Count != 2) return null;
            if (values.TryGetValue("error", out string error))
                return error == "account_pending" || error == "account_blocked" ? "error:" + error : null;
            string code;
            // The code must be 1 to 4096 characters from A–Z, a–z, 0–9, '-' and '_'. For example,
            // ?state=<State>&code=ab-12 returns "ab-12".
            return values.TryGetValue("code", out code) && code.Length > 0 && code.Length <= 4096 &&
                code.All(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') ||
                    c == '-' || c == '_') ? code : null;
        }

        private static string ErrorText(string error)
        {
            // Any value other than account_pending gets the blocked message. Parse only produces
            // these two values.
            return error == "account_pending"
                ? "Waiting for administrator approval. Once approved, choose Sign in again in ReagDesk."
                : "Your account is blocked. Contact your support provider.";
        }

        private static async Task Respond(NetworkStream stream, string result, CancellationToken token)
        {
            // Only fixed strings are placed in the page, so no request data is echoed back.
            string message = result == null ? "This sign-in request is invalid. Return to ReagDesk and try again."
                : result.StartsWith("error:", StringComparison.Ordinal) ? ErrorText(result.Substring(6))
                : "Sign-in received. Return to ReagDesk; this tab can be closed.";
            var body = Encoding.UTF8.GetBytes("<!doctype html><html lang=\"en\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>ReagDesk sign-in</title><h1>ReagDesk</h1><p>" + message + "</p></html>");
            // Only a rejected request gets 400. Account errors and success both get 200.
            string status = result == null ? "400 Bad Request" : "200 OK";
            // Content-Length counts the UTF-8 body bytes. Connection: close matches the one
            // response per connection, and the other headers stop caching, referrers, framing and
            // content sniffing.
            var header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length.ToString(CultureInfo.InvariantCulture) + "\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nX-Content-Type-Options: nosniff\r\nContent-Security-Policy: default-src 'none'; frame-ancestors 'none'; base-uri 'none'\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(header, 0, header.Length, token).ConfigureAwait(false);
            await stream.WriteAsync(body, 0, body.Length, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Cancelling closed ends a pending WaitAsync through its linked token with an
        /// OperationCanceledException.
        /// </summary>
        public void Dispose() { closed.Cancel(); listener.Stop(); }
    }
}
