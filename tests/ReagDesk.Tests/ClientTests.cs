/*
 * Exercises the desktop client: the program's screenshot mode, the main window's field checks,
 * screen capture, input replay, frame skipping and display change detection. SentInput points file
 * descriptor 2 at a temporary file through libc, so the lines SendInput writes to standard error
 * can be compared exactly. Field reads private controls by reflection. The Desktop collection
 * keeps these tests from running in parallel, since they share the display and the redirected
 * standard error.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ReagDesk.Client;
using ReagDesk.Core;
using Xunit;

namespace ReagDesk.Tests
{
    /// <summary>
    /// Tests that use the display and the user32 stand-in's standard error run one at a time.
    /// </summary>
    [CollectionDefinition("Desktop", DisableParallelization = true)]
    public class DesktopCollection { }

    [Collection("Desktop")]
    public class ClientTests
    {
        /// <summary>
        /// GetField returns null for a wrong name and the call then throws NullReferenceException,
        /// so a renamed field fails the test at once.
        /// </summary>
        internal static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// POSIX calls that swap standard error at the descriptor level, which also captures output
        /// from native code that never passes through Console.
        /// </summary>
        [DllImport("libc")] private static extern int open(string path, int flags, int mode);
        [DllImport("libc")] private static extern int dup(int fd);
        [DllImport("libc")] private static extern int dup2(int fd, int fd2);
        [DllImport("libc")] private static extern int close(int fd);

        /// <summary>
        /// The lines that the user32 stand-in's SendInput writes to standard error while action runs.
        /// </summary>
        internal static string[] SentInput(Action action, int awaited = 0)
        {
            string path = Path.GetTempFileName();
            // saved keeps a duplicate of the real standard error so that the finally block can put
            // it back.
            int saved = dup(2), file = open(path, 0x241, 0x1a4);
            // From here on, every write to descriptor 2 lands in the temporary file until the
            // finally block restores it.
            dup2(file, 2);
            // Only lines that start with "SendInput " count, so other output on standard error
            // does not disturb the comparison.
            string[] Lines() => File.ReadAllLines(path).Where(line => line.StartsWith("SendInput ", StringComparison.Ordinal)).ToArray();
            try
            {
                action();
                // Input from another connection arrives later; wait for the lines it should give.
                for (var watch = Stopwatch.StartNew(); Lines().Length < awaited && watch.ElapsedMilliseconds < 20000;) System.Threading.Thread.Sleep(20);
            }
            finally { dup2(saved, 2); close(file); close(saved); }
            // Read once more after standard error is restored, to pick up anything written between
            // the last poll and the restore.
            var lines = Lines();
            File.Delete(path);
            return lines;
        }

        [Fact]
        public void ProgramStartsAndSavesAPictureOfItsWindow()
        {
            // A fresh file name for each run keeps a picture left over from an earlier run from
            // passing the check.
            string folder = AppDomain.CurrentDomain.BaseDirectory, picture = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            string exe = Path.Combine(folder, "ReagDesk.exe");
            // Under Mono the executable is started through the mono command; elsewhere it runs
            // directly.
            var start = Type.GetType("Mono.Runtime") != null
                ? new ProcessStartInfo("mono", "\"" + exe + "\" --screenshot \"" + picture + "\"")
                : new ProcessStartInfo(exe, "--screenshot \"" + picture + "\"");
            start.UseShellExecute = false;
            // Waits up to a minute for the program to write the picture and exit.
            using (var process = Process.Start(start))
                Assert.True(process.WaitForExit(60000));
            var bytes = File.ReadAllBytes(picture);
            // Only the opening bytes are compared: 0x89 followed by "PNG" begins every PNG file.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, bytes.Take(4));
            File.Delete(picture);
        }

        [Fact]
        public void MainWindowChecksItsFieldsBeforeStartingASession()
        {
            using (var form = new MainForm(new JsonLog()))
            {
                form.Show();
                // Each call fills the four fields, clicks connect and pumps messages, asserts that
                // no session was created, and returns the state label, so every case checks a
                // refusal.
                string Start(string code, string technician, string server, string pin)
                {
                    Field<TextBox>(form, "remoteCode").Text = code;
                    Field<TextBox>(form, "name").Text = technician;
                    Field<TextBox>(form, "server").Text = server;
                    Field<TextBox>(form, "pin").Text = pin;
                    Field<Button>(form, "connect").PerformClick();
                    Application.DoEvents();
                    Assert.Null(Field<SupportSession>(form, "session"));
                    return Field<Label>(form, "state").Text;
                }
                // A fresh code in display form passes the code check and 64 hex characters pass
                // the pin check, so each case below fails on one chosen field.
                string good = Protocol.DisplayCode(Protocol.NewCode()), pin = new string('a', 64);
                Assert.Equal("Enter the 16-character support code.", Start("", "Ana", "localhost", pin));
                // The last symbol, 0, is outside the code alphabet, so a code of the right shape
                // is still refused.
                Assert.Equal("Enter the 16-character support code.", Start("ABCD-EFGH-JKLM-NPQ0", "Ana", "localhost", pin));
                Assert.Equal("Use a technician name of 1 to 40 characters.", Start(good, "", "localhost", pin));
                Assert.StartsWith("Enter the relay certificate pin", Start(good, "Ana", "localhost", "12:34"));
                // With an http address the message concerns the website, even though the pin is
                // empty.
                Assert.Equal("Use an HTTPS support website.", Start(good, "Ana", "http://support.example/", ""));
                // A blank server field gets its own message, separate from the HTTPS one.
                Assert.Equal("Enter your HTTPS support website or relay hostname.", Start(good, "Ana", " ", pin));

                string opened = null;
                // Queued before the click because the settings dialog is modal. The click blocks
                // until the dialog closes, and this action runs inside the dialog's message loop,
                // records its title and closes it.
                form.BeginInvoke(new Action(() =>
                {
                    var dialog = Application.OpenForms.Cast<Form>().Single(open => open.Name == "ConnectionSettingsDialog");
                    opened = dialog.Text;
                    dialog.Close();
                }));
                Field<Button>(form, "settingsArrow").PerformClick();
                Assert.Equal("ReagDesk • Connection settings", opened);
            }
        }

        [Fact]
        public void CaptureGivesAJpegThatDecodesAtTheFittedSize()
        {
            var display = DisplayTarget.PrimaryDisplay();
            var profile = VideoProfile.For(PictureQuality.Economy);
            // Fit gives the size the capture is scaled to, so the decoded frame must match it
            // exactly.
            profile.Fit(display.Bounds.Width, display.Bounds.Height, out int width, out int height);
            using (var frame = ScreenCapture.Decode(ScreenCapture.Capture(display, profile)))
                Assert.Equal(new Size(width, height), frame.Size);
            // 1601 by 10 has far fewer pixels than the 1600 by 900 frames accepted elsewhere, so
            // Decode refuses it on width alone.
            Assert.Throws<InvalidDataException>(() => ScreenCapture.Decode(ProtocolTests.Jpeg(1601, 10)));
        }

        [Fact]
        public void InputControllerSendsOnlyValidInputWhileEnabledAndReleasesWhatItHolds()
        {
            // The controller starts disabled, so the KeyDown sent before Enabled is set must leave
            // no line.
            var controller = new InputController(DisplayTarget.PrimaryDisplay());
            var sent = SentInput(() =>
            {
                controller.Apply(new RemoteInput { Kind = InputKind.KeyDown, Key = 65 });
                controller.Enabled = true;
                controller.Apply(new RemoteInput { Kind = InputKind.MouseDown, Button = 1, X = 65535, Y = 0 });
                controller.Apply(new RemoteInput { Kind = InputKind.KeyDown, Key = 65 });
                controller.Apply(new RemoteInput { Kind = InputKind.Text, Text = "é" });
                controller.Apply(new RemoteInput { Kind = InputKind.Release });
                controller.Apply(new RemoteInput { Kind = InputKind.KeyDown, Key = 66 });
                controller.Enabled = false;
            });
            // The first line is a left press at the top-right corner. Its flags 0xc003 combine
            // MouseMove 0x0001, left-down 0x0002, MouseVirtualDesk 0x4000 and MouseAbsolute
            // 0x8000. X=65535 stays 65535 when the primary display covers the whole virtual
            // desktop. After the é pair, Release sends key 65 up and then button 1 up with no
            // coordinates, and disabling releases key 66.
            Assert.Equal(new[]
            {
                "SendInput mouse x=65535 y=0 data=0 flags=0xc003",
                "SendInput key vk=65 scan=0 flags=0x0000",
                "SendInput key vk=0 scan=233 flags=0x0004",
                "SendInput key vk=0 scan=233 flags=0x0006",
                "SendInput key vk=65 scan=0 flags=0x0002",
                "SendInput mouse x=0 y=0 data=0 flags=0x0004",
                "SendInput key vk=66 scan=0 flags=0x0000",
                "SendInput key vk=66 scan=0 flags=0x0002"
            }, sent);
            controller.Enabled = true;
            // Button 4 and X=-1 fall outside what Validate allows, so they throw before any
            // SendInput call.
            Assert.Throws<InvalidDataException>(() => controller.Apply(new RemoteInput { Kind = InputKind.MouseDown, Button = 4 }));
            Assert.Throws<InvalidDataException>(() => controller.Apply(new RemoteInput { Kind = InputKind.MouseMove, X = -1 }));
        }

        [Fact]
        public void FrameGateSkipsOnlyARepeatOfTheLastFrame()
        {
            // Only the last frame is remembered: { 1, 2 } is skipped right after itself but is
            // sent again once { 1, 3 } has come between.
            var gate = new FrameGate();
            Assert.True(gate.ShouldSend(new byte[] { 1, 2 }));
            Assert.False(gate.ShouldSend(new byte[] { 1, 2 }));
            Assert.True(gate.ShouldSend(new byte[] { 1, 3 }));
            Assert.True(gate.ShouldSend(new byte[] { 1, 2 }));
        }

        [Fact]
        public void DisplayTargetNoticesAMovedScreen()
        {
            var display = DisplayTarget.PrimaryDisplay();
            // A freshly taken target matches the real screen, so ValidateCurrent passes and its
            // description is valid.
            display.ValidateCurrent();
            display.Describe().Validate();
            // Writes the Bounds property's backing field by reflection, moving the recorded
            // position one pixel right while the real screen stays where it is.
            typeof(DisplayTarget).GetField("<Bounds>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(display, new Rectangle(display.Bounds.X + 1, display.Bounds.Y, display.Bounds.Width, display.Bounds.Height));
            // The one-pixel mismatch with the real screen must throw DisplayChangedException.
            Assert.Throws<DisplayChangedException>(() => display.ValidateCurrent());
        }
    }
}
