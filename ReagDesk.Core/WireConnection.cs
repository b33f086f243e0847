using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace ReagDesk.Core
{
    public static class RelayEndpoint
    {
        /// <summary>
        /// Checks a support website address with the rule of BrowserSignIn.AuthorizationUri and
        /// gives its relay WebSocket address: https becomes wss and http, loopback only, ws.
        /// </summary>
        public static Uri Parse(string website)
        {
            Uri site;
            if (website == null || !Uri.TryCreate(website.Trim(), UriKind.Absolute, out site) ||
                site.Scheme != "https" && (site.Scheme != "http" || !site.IsLoopback))
                throw new ArgumentException("Use an HTTPS support website.");
            // "https://…" and "http://…" lose their first four letters to "ws".
            return new Uri("ws" + new Uri(site, "relay").AbsoluteUri.Substring(4));
        }
    }

    /// <summary>
    /// One connection to the relay: TLS over TCP with a pinned certificate, or a WebSocket to the
    /// support website. Sends are serialized, because several loops send at once.
    /// </summary>
    public sealed class WireConnection : IDisposable
    {
        private readonly SemaphoreSlim writes = new SemaphoreSlim(1, 1);
        private readonly TcpClient tcp;
        private readonly Stream stream;
        private readonly ClientWebSocket socket;
        private int disposed;

        private WireConnection(TcpClient tcp, Stream stream, ClientWebSocket socket)
        {
            this.tcp = tcp;
            this.stream = stream;
            this.socket = socket;
        }

        public static string NormalizePin(string pin)
        {
            string value = (pin ?? "").Replace(":", "").Replace(" ", "").ToLowerInvariant();
            if (value.Length != 64 || !value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                throw new InvalidDataException("Enter the relay certificate pin: its SHA-256 as 64 hexadecimal digits.");
            return value;
        }

        /// <summary>
        /// A pin selects the private relay over TCP; without one the server text is the support
        /// website and the relay is reached by WebSocket with the account's token.
        /// </summary>
        public static async Task<WireConnection> Connect(string server, int port, string pin, CancellationToken token, string accessToken)
        {
            if (pin == null)
            {
                var socket = new ClientWebSocket();
                try
                {
                    if (accessToken != null) socket.Options.SetRequestHeader("Authorization", "Bearer " + accessToken);
                    await socket.ConnectAsync(RelayEndpoint.Parse(server), token).ConfigureAwait(false);
                    return new WireConnection(null, null, socket);
                }
                catch { socket.Dispose(); throw; }
            }
            string expected = NormalizePin(pin);
            var tcp = new TcpClient();
            try
            {
                using (token.Register(tcp.Close))
                {
                    await tcp.ConnectAsync(server, port).ConfigureAwait(false);
                    // A self-signed relay certificate is trusted by its pin alone; a wrong name
                    // still fails.
                    var tls = new SslStream(tcp.GetStream(), false, (sender, certificate, chain, errors) =>
                        certificate != null && (errors & (SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateNotAvailable)) == 0 &&
                        Hex(certificate.GetRawCertData()) == expected);
                    await tls.AuthenticateAsClientAsync(server).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    return new WireConnection(tcp, tls, null);
                }
            }
            catch { tcp.Close(); throw; }
        }

        private static string Hex(byte[] data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        public async Task Send(Packet packet, CancellationToken token)
        {
            var bytes = new byte[(socket == null ? 5 : 1) + packet.Payload.Length];
            bytes[0] = (byte)packet.Type;
            if (socket == null)
            {
                // The payload length follows the type as four big-endian bytes.
                int length = packet.Payload.Length;
                bytes[1] = (byte)(length >> 24); bytes[2] = (byte)(length >> 16); bytes[3] = (byte)(length >> 8); bytes[4] = (byte)length;
            }
            Buffer.BlockCopy(packet.Payload, 0, bytes, bytes.Length - packet.Payload.Length, packet.Payload.Length);
            await writes.WaitAsync(token).ConfigureAwait(false);
            try
            {
                if (socket != null) await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, token).ConfigureAwait(false);
                else { await stream.WriteAsync(bytes, 0, bytes.Length, token).ConfigureAwait(false); await stream.FlushAsync(token).ConfigureAwait(false); }
            }
            finally { writes.Release(); }
        }

        /// <summary>
        /// Throws TimeoutException when no whole packet arrives in time, and closes the connection,
        /// since a half-read packet cannot be resumed.
        /// </summary>
        public async Task<Packet> Receive(TimeSpan timeout, CancellationToken token)
        {
            var read = socket != null ? ReceiveMessage(token) : ReceiveFrame(token);
            await AsyncPolicy.Timeout(read, timeout, Dispose, token).ConfigureAwait(false);
            return await read.ConfigureAwait(false);
        }

        private async Task<Packet> ReceiveFrame(CancellationToken token)
        {
            var header = await ReadExactly(5, token).ConfigureAwait(false);
            var type = (MessageType)header[0];
            int length = (header[1] << 24) | (header[2] << 16) | (header[3] << 8) | header[4];
            // Checked before the payload is read, so a hostile length never allocates.
            Protocol.ValidateLength(type, length);
            return new Packet(type, await ReadExactly(length, token).ConfigureAwait(false));
        }

        private async Task<byte[]> ReadExactly(int count, CancellationToken token)
        {
            var buffer = new byte[count];
            for (int offset = 0; offset < count;)
            {
                int read = await stream.ReadAsync(buffer, offset, count - offset, token).ConfigureAwait(false);
                if (read == 0) throw new EndOfStreamException("The relay closed the connection.");
                offset += read;
            }
            return buffer;
        }

        private async Task<Packet> ReceiveMessage(CancellationToken token)
        {
            var chunk = new byte[64 * 1024];
            using (var message = new MemoryStream())
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(chunk), token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close) throw new EndOfStreamException("The relay closed the connection.");
                    message.Write(chunk, 0, result.Count);
                    // The type byte is known from the first chunk, so the length is checked as the
                    // message grows rather than after it has all arrived.
                    if (message.Length > 0) Protocol.ValidateLength((MessageType)message.GetBuffer()[0], (int)message.Length - 1);
                    if (result.EndOfMessage) break;
                }
                if (message.Length == 0) throw new InvalidDataException("Empty relay message.");
                // The payload is copied once, straight out of the stream's buffer after the type byte.
                var bytes = message.GetBuffer();
                var payload = new byte[message.Length - 1];
                Buffer.BlockCopy(bytes, 1, payload, 0, payload.Length);
                return new Packet((MessageType)bytes[0], payload);
            }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            if (socket != null) { socket.Abort(); socket.Dispose(); }
            stream?.Dispose();
            tcp?.Close();
        }
    }
}
