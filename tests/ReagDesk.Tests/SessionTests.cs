/*
 * Runs end-to-end session tests against a relay process started from the repository's build
 * output. RelayFixture launches that process on two free loopback ports and reads its certificate
 * pin from standard output. Side wraps one SupportSession and queues the packets it raises, so
 * tests can wait for a given message type. The tests then drive sharing, joining, consent, input,
 * quality and ending, first through sessions directly and then through the sign-in dialog and two
 * main windows, which need a Windows Forms synchronization context and message pumping.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ReagDesk.Client;
using ReagDesk.Core;
using Xunit;

namespace ReagDesk.Tests
{
    /// <summary>
    /// Runs the relay and website stand-in of stubs/relay on free loopback ports.
    /// </summary>
    public sealed class RelayFixture : IDisposable
    {
        private readonly Process process;
        public int Port { get; } = FreePort();
        public int WebPort { get; } = FreePort();
        public string Pin { get; }
        public string Website => "http://localhost:" + WebPort + "/";

        public RelayFixture()
        {
            // The test binaries sit in bin/<configuration>/<framework>, so the parent directory's
            // name gives the configuration, for example Debug. The relay dll is then loaded from
            // the same configuration.
            string folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
            string configuration = Path.GetFileName(Path.GetDirectoryName(folder));
            while (!Directory.Exists(Path.Combine(folder, "stubs", "relay"))) folder = Path.GetDirectoryName(folder);
            string relay = Path.Combine(folder, "stubs", "relay", "bin", configuration, "net10.0", "ReagDesk.Relay.dll");
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + relay + "\" --tcp-port " + Port + " --web-port " + WebPort)
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Reads standard output line by line until the relay prints its Website line or closes
            // the stream, so construction blocks until the relay is ready or has exited.
            for (string line; (line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("Website:", StringComparison.Ordinal);)
                if (line.StartsWith("Certificate pin: ", StringComparison.Ordinal)) Pin = line.Substring(17);
            // With no pin line before the stream ended or the Website line arrived, the relay is
            // treated as not started.
            if (Pin == null) throw new InvalidOperationException("The relay stand-in " + relay + " did not start.");
        }

        /// <summary>
        /// Binding to port 0 lets the operating system pick an unused loopback port, which is read
        /// back and released for the relay to bind.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Kills the relay process, which ends every connection it still holds.
        /// </summary>
        public void Dispose() { process.Kill(); process.Dispose(); }
    }

    /// <summary>
    /// One side of a session, with the packets and the end message it raises.
    /// </summary>
    internal sealed class Side
    {
        /// <summary>
        /// Filled from the session's Message event and drained by Next, possibly on another thread.
        /// </summary>
        private readonly BlockingCollection<Packet> packets = new BlockingCollection<Packet>();
        /// <summary>
        /// TrySetResult keeps only the first end message, so a later Ended event cannot overwrite
        /// it.
        /// </summary>
        private readonly TaskCompletionSource<string> ended = new TaskCompletionSource<string>();
        public SupportSession Session { get; }

        public Side(bool sharing)
        {
            // Only the sharing side is given the primary display to capture; the viewing side gets
            // null.
            Session = new SupportSession(sharing, new JsonLog(), sharing ? DisplayTarget.PrimaryDisplay() : null);
            Session.Message += packets.Add;
            Session.Ended += message => ended.TrySetResult(message);
        }

        /// <summary>
        /// Waits for the next packet of the requested type and discards any packets of other types
        /// in front of it. Each take waits up to 20 seconds, so the total wait can exceed that if
        /// unrelated packets keep arriving.
        /// </summary>
        public Packet Next(MessageType type)
        {
            while (packets.TryTake(out var packet, 20000)) if (packet.Type == type) return packet;
            throw new TimeoutException("No " + type + " arrived.");
        }

        /// <summary>
        /// Fails the test if no end message arrives within 20 seconds.
        /// </summary>
        public string Ended() { Assert.True(ended.Task.Wait(20000)); return ended.Task.Result; }
    }

    /// <summary>
    /// All tests in the Desktop collection run one after another rather than in parallel.
    /// IClassFixture shares one relay among all the tests in this class.
    /// </summary>
    [Collection("Desktop")]
    public class SessionTests : IClassFixture<RelayFixture>
    {
        private readonly RelayFixture relay;
        public SessionTests(RelayFixture relay) { this.relay = relay; }

        /// <summary>
        /// Starts a sharing session and returns the code the relay assigned, taken from the
        /// CreatePin packet. With no website it connects to localhost and checks the relay's pin.
        /// With a website it passes no pin.
        /// </summary>
        private async Task<string> Share(Side host, string website = null, string token = null)
        {
            await host.Session.Start(website ?? "localhost", relay.Port, website == null ? relay.Pin : null, accessToken: token);
            return host.Next(MessageType.CreatePin).Read<ControlMessage>().Code;
        }

        [Fact]
        public async Task ATechnicianViewsAndControlsTheSharedScreen()
        {
            Side host = new Side(true), technician = new Side(false);
            string code = await Share(host);
            await technician.Session.Start("localhost", relay.Port, relay.Pin, code, "Ana");
            Assert.Equal("Ana", host.Next(MessageType.JoinRequest).Read<ControlMessage>().Name);
            // The second argument grants control. The next test passes false and checks that
            // CanControl is then false.
            await host.Session.Decide(true, true);
            host.Next(MessageType.Accepted);
            technician.Next(MessageType.Accepted);
            Assert.True(technician.Session.CanSendInput);
            Assert.Equal(host.Session.DisplayLabel, technician.Session.DisplayLabel);
            // A decoded frame has the same width as the technician's statistics sample.
            using (var frame = ScreenCapture.Decode(technician.Next(MessageType.Frame).Payload))
                Assert.Equal(technician.Session.Statistics.Sample().Width, frame.Width);

            var sent = ClientTests.SentInput(() =>
            {
                technician.Session.QueueInput(new RemoteInput { Kind = InputKind.KeyDown, Key = 65 });
                technician.Session.QueueInput(new RemoteInput { Kind = InputKind.KeyUp, Key = 65 });
            }, 2);
            // A key-down is sent with flags 0x0000 and a key-up with 0x0002, the Win32 key-up
            // flag.
            Assert.Equal(new[] { "SendInput key vk=65 scan=0 flags=0x0000", "SendInput key vk=65 scan=0 flags=0x0002" }, sent);

            // Withdrawing control is announced to the technician as a ControlChanged message.
            await host.Session.SetControl(false);
            Assert.False(technician.Next(MessageType.ControlChanged).Read<ControlMessage>().AllowControl);
            Assert.False(technician.Session.CanControl);
            // A quality change from the technician is echoed to both sides, and afterwards both
            // sessions report the same quality.
            await technician.Session.SetQuality(PictureQuality.Sharp);
            host.Next(MessageType.QualityChanged);
            technician.Next(MessageType.QualityChanged);
            Assert.Equal(PictureQuality.Sharp, host.Session.Quality);
            Assert.Equal(PictureQuality.Sharp, technician.Session.Quality);

            host.Session.Dispose();
            Assert.Equal("The remote support session has ended.", technician.Ended());
        }

        [Fact]
        public async Task WrongPinsUnknownCodesAndDeclinesEndTheTechnician()
        {
            // Connecting with a pin other than the one the relay printed fails during the TLS
            // handshake before any code is sent.
            await Assert.ThrowsAsync<AuthenticationException>(() => new Side(false).Session.Start("localhost", relay.Port, new string('0', 64), Protocol.NewCode(), "Ana"));

            var stranger = new Side(false);
            await stranger.Session.Start("localhost", relay.Port, relay.Pin, Protocol.NewCode(), "Ana");
            // A code that no one is sharing ends the technician with the "unavailable" status
            // text.
            Assert.Equal(Protocol.StatusText("unavailable"), stranger.Ended());

            var host = new Side(true);
            string code = await Share(host);
            var declined = new Side(false);
            await declined.Session.Start("localhost", relay.Port, relay.Pin, code, "Ana");
            host.Next(MessageType.JoinRequest);
            await host.Session.Decide(false, false);
            Assert.Equal(Protocol.StatusText("declined"), declined.Ended());
            // The sharing side keeps its code for the next request.
            await new Side(false).Session.Start("localhost", relay.Port, relay.Pin, code, "Bo");
            Assert.Equal("Bo", host.Next(MessageType.JoinRequest).Read<ControlMessage>().Name);
            host.Session.Dispose();
        }

        [Fact]
        public async Task ASignedInTechnicianJoinsThroughTheWebsite()
        {
            string token = null;
            // The dialog awaits on its own thread, as it does under Application.Run.
            OnWindowsForms(() =>
            {
                // A code the website refuses shows the dialog's own message, not the web error.
                using (var refused = new AccountSignIn(relay.Website))
                {
                    Assert.Equal(DialogResult.Cancel, SignIn(refused, "notarealcode"));
                    Assert.Equal("The website did not accept the sign-in. Close this window and sign in again.", ClientTests.Field<Label>(refused, "status").Text);
                }
                using (var dialog = new AccountSignIn(relay.Website))
                {
                    Assert.Equal(DialogResult.OK, SignIn(dialog));
                    Assert.Equal("technician@localhost", dialog.Email);
                    Assert.True(dialog.Expires > DateTimeOffset.UtcNow.AddMinutes(30));
                    token = dialog.AccessToken;
                }
            });

            Side host = new Side(true), technician = new Side(false);
            string code = await Share(host, relay.Website);
            // Through the website the technician passes port 0 and no pin, and authenticates with
            // the access token from the dialog instead.
            await technician.Session.Start(relay.Website, 0, null, code, "Ana", token);
            host.Next(MessageType.JoinRequest);
            await host.Session.Decide(true, false);
            technician.Next(MessageType.Accepted);
            Assert.False(technician.Session.CanControl);
            technician.Next(MessageType.Frame);
            technician.Session.Dispose();
            Assert.Equal("The remote support session has ended.", host.Ended());
            // A token the website did not issue is rejected when the WebSocket connection is
            // opened.
            await Assert.ThrowsAsync<WebSocketException>(() => WireConnection.Connect(relay.Website, 0, null, CancellationToken.None, "forged"));
            // A website that goes away mid-session is a lost connection, not a capture failure.
            var gone = new RelayFixture();
            var alone = new Side(true);
            await Share(alone, gone.Website);
            gone.Dispose();
            Assert.Equal("Connection lost or invalid data received. Start a new session to reconnect.", alone.Ended());
        }

        /// <summary>
        /// Shows the dialog and plays the browser: the site signs the account in and redirects to the
        /// client's loopback callback, with the code replaced when one is given. A dialog that stays
        /// open is closed once it has said why.
        /// </summary>
        private static DialogResult SignIn(AccountSignIn dialog, string code = null)
        {
            // Runs the read on the dialog's UI thread through Invoke and returns its result to the
            // browser task.
            T OnDialog<T>(Func<T> read) => (T)dialog.Invoke(read);
            var browser = Task.Run(() =>
            {
                string address = "";
                // Polls every 20 ms for up to 20 seconds until the dialog has a handle and its
                // address box shows the sign-in address.
                for (var watch = Stopwatch.StartNew(); address.Length == 0 && watch.ElapsedMilliseconds < 20000; Thread.Sleep(20))
                    if (dialog.IsHandleCreated) address = OnDialog(() => ClientTests.Field<TextBox>(dialog, "address").Text);
                var site = (HttpWebRequest)WebRequest.Create(address);
                // Redirects are not followed, so the Location header can be read and changed
                // before the callback is called.
                site.AllowAutoRedirect = false;
                string callback;
                using (var response = site.GetResponse()) callback = response.Headers[HttpResponseHeader.Location];
                // IndexOf plus 6, the length of "&code=", keeps the callback up to and including
                // "&code=" and appends the given code in place of the real one.
                if (code != null) callback = callback.Substring(0, callback.IndexOf("&code=", StringComparison.Ordinal) + 6) + code;
                using (var response = WebRequest.Create(callback).GetResponse()) Assert.Equal(HttpStatusCode.OK, ((HttpWebResponse)response).StatusCode);
                // With the real code the dialog closes itself once sign-in succeeds, so there is
                // nothing more to do here.
                if (code == null) return;
                var status = ClientTests.Field<Label>(dialog, "status");
                var working = new[] { "Waiting for the browser sign-in…", "Open the address above in your browser to sign in.", "Finishing sign-in…" };
                // Waits while the status still shows one of the in-progress texts, so the dialog
                // has shown its final message before it is closed.
                for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 20000 && working.Contains(OnDialog(() => status.Text)); Thread.Sleep(20)) { }
                OnDialog(() => { dialog.Close(); return 0; });
            });
            // ShowDialog runs a modal message loop on this thread until the dialog closes. Waiting
            // on the browser task afterwards surfaces any assertion it failed.
            var result = dialog.ShowDialog();
            browser.Wait();
            return result;
        }

        private static void OnWindowsForms(Action action)
        {
            var context = SynchronizationContext.Current;
            // Installs a Windows Forms context so continuations of awaits inside the action resume
            // on this thread. The previous context is restored even if the action throws.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try { action(); }
            finally { SynchronizationContext.SetSynchronizationContext(context); }
        }

        private static void Pump(Func<bool> done)
        {
            // Processes window messages every 10 ms until the condition holds or 20 seconds pass,
            // then fails the test if it still does not hold.
            for (var watch = Stopwatch.StartNew(); !done() && watch.ElapsedMilliseconds < 20000; Thread.Sleep(10)) Application.DoEvents();
            Assert.True(done());
        }

        [Fact]
        public void TwoMainWindowsShareAndViewAScreen()
        {
            OnWindowsForms(() =>
            {
                using (var sharing = new MainForm(new JsonLog()))
                using (var viewing = new MainForm(new JsonLog()))
                {
                    foreach (var form in new[] { sharing, viewing })
                    {
                        ClientTests.Field<TextBox>(form, "server").Text = "localhost";
                        ClientTests.Field<NumericUpDown>(form, "port").Value = relay.Port;
                        ClientTests.Field<TextBox>(form, "pin").Text = relay.Pin;
                        form.Show();
                    }
                    var code = ClientTests.Field<TextBox>(sharing, "code");
                    ClientTests.Field<Button>(sharing, "share").PerformClick();
                    // The sharing form's code box reaches 19 characters once the relay has
                    // assigned a code.
                    Pump(() => code.Text.Length == 19);
                    ClientTests.Field<TextBox>(viewing, "remoteCode").Text = code.Text;
                    ClientTests.Field<Button>(viewing, "connect").PerformClick();
                    Pump(() => ClientTests.Field<Form>(sharing, "consent") != null);
                    ClientTests.Field<Form>(sharing, "consent").Controls.OfType<Button>().Single(button => button.Text == "Accept").PerformClick();
                    // Waits until the viewer window exists and its surface has drawn a first
                    // frame.
                    Pump(() => ClientTests.Field<ViewerForm>(viewing, "viewer") is ViewerForm viewer &&
                        ClientTests.Field<Bitmap>(ClientTests.Field<RemoteSurface>(viewer, "surface"), "frame") != null);
                    Assert.StartsWith("Sharing Display 1", ClientTests.Field<Label>(sharing, "state").Text);
                    ClientTests.Field<Button>(sharing, "stop").PerformClick();
                    Pump(() => ClientTests.Field<Label>(viewing, "state").Text == "The remote support session has ended.");
                    // Once the session has ended the viewing form no longer holds a viewer window.
                    Assert.Null(ClientTests.Field<ViewerForm>(viewing, "viewer"));
                }
            });
        }
    }
}
