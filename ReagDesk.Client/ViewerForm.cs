/*
 * Hosts a RemoteSurface for one SupportSession and wires the toolbar, shortcuts and timers around
 * it. OfferFrame decodes incoming frames into a single pending bitmap under pendingGate, so it can
 * be called off the UI thread. A 33 ms UI timer takes that bitmap and passes its ownership to the
 * surface; frames that arrive faster are disposed unshown and only the newest is displayed.
 * Surface input goes straight to session.QueueInput. UpdatePermission and UpdateQuality re-sync
 * the controls from session state and are public, so the session's owner can call them when that
 * state changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ReagDesk.Core;

namespace ReagDesk.Client
{
    public sealed class ViewerForm : Form
    {
        /// <summary>
        /// Disposed by the FormClosed handler, so closing the form ends the session.
        /// </summary>
        private readonly SupportSession session;
        private readonly RemoteSurface surface = new RemoteSurface { Dock = DockStyle.Fill };
        private readonly Label status = new Label { Dock = DockStyle.Top, Height = 32, Padding = new Padding(12, 7, 0, 0), AutoEllipsis = true };
        private readonly Label statistics = new Label { Dock = DockStyle.Bottom, Height = 32, Padding = new Padding(12, 7, 0, 0), AutoEllipsis = true, BackColor = Color.FromArgb(241, 245, 249) };
        private readonly ComboBox quality = new ComboBox
        {
            Name = "PictureQuality",
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 120,
            AccessibleName = "Picture quality"
        };

        private readonly CheckBox input = new CheckBox { Name = "SendInput", Text = "Send input", Checked = true, AutoSize = true, Margin = new Padding(12, 8, 8, 0) };
        private readonly Button typeText;
        private readonly Button fullscreen = new Button { Text = "Fullscreen (F11)", AutoSize = true, Height = 32 };
        private readonly System.Windows.Forms.Timer refresh = new System.Windows.Forms.Timer { Interval = 33 };
        private readonly System.Windows.Forms.Timer telemetry = new System.Windows.Forms.Timer { Interval = 1000 };
        private readonly ToolTip hints = new ToolTip();
        /// <summary>
        /// Guards pending and closed between OfferFrame and the UI thread.
        /// </summary>
        private readonly object pendingGate = new object();
        /// <summary>
        /// Newest decoded frame not yet shown; a replaced frame is disposed, so at most one is
        /// waiting.
        /// </summary>
        private Bitmap? pending;
        /// <summary>
        /// Set by CloseFrames; afterwards OfferFrame disposes each frame it decodes instead of
        /// storing it.
        /// </summary>
        private bool closed;
        private bool full;
        /// <summary>
        /// True while UpdateQuality sets the selection from code, so the SelectedIndexChanged
        /// handler does not send that choice back to the session.
        /// </summary>
        private bool updatingQuality;
        /// <summary>
        /// Bounds and state to restore when fullscreen ends.
        /// </summary>
        private Rectangle windowBounds;
        private FormWindowState previousState;
        public bool IsFullscreen => full;

        public ViewerForm(SupportSession support)
        {
            session = support;
            Text = "ReagDesk 0.2 • Remote support";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1180, 800);
            MinimumSize = new Size(900, 480);
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.White;

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(8, 6, 8, 6), BackColor = Color.FromArgb(241, 245, 249), WrapContents = false };
            typeText = new Button { Text = "Type text…", AutoSize = true, Height = 32 };
            Button disconnect = new Button { Text = "Disconnect", AutoSize = true, Height = 32, ForeColor = Color.Firebrick };
            quality.Items.AddRange(new object[] { PictureQuality.Economy, PictureQuality.Balanced, PictureQuality.Sharp });
            top.Controls.Add(new Label { Text = "Picture", AutoSize = true, Margin = new Padding(4, 8, 8, 0) });
            top.Controls.Add(quality);
            top.Controls.Add(input);
            top.Controls.Add(typeText);
            top.Controls.Add(fullscreen);
            top.Controls.Add(disconnect);
            // Docked controls are placed in reverse order of addition: status ends up topmost, the
            // toolbar below it, statistics at the bottom, and the surface fills the rest.
            Controls.Add(surface);
            Controls.Add(statistics);
            Controls.Add(top);
            Controls.Add(status);
            surface.Input += support.QueueInput;
            surface.LocalKey = HandleShortcut;
            disconnect.Click += (_, _) => Close();
            typeText.Click += (_, _) => TypeText();
            fullscreen.Click += (_, _) => ToggleFullscreen();
            // UpdatePermission runs after the switch so the surface and buttons follow the new
            // CanSendInput.
            input.CheckedChanged += (_, _) => { session.SetLocalInput(input.Checked); UpdatePermission(); };
            quality.SelectedIndexChanged += async (_, _) =>
            {
                // Ignores changes made by UpdateQuality, cleared selections and inactive sessions.
                if (updatingQuality || quality.SelectedItem == null || !session.Active)
                {
                    return;
                }

                // Nothing in this handler enables the box again; UpdateQuality does that from
                // session.Active.
                quality.Enabled = false;
                surface.Release();
                await session.SetQuality((PictureQuality)quality.SelectedItem);
            };
            hints.SetToolTip(quality, "Economy saves bandwidth; Sharp favors text detail. The client keeps control of which screen is shared.");
            hints.SetToolTip(input, "Disable your mouse and keyboard input without changing the client's permission.");
            hints.SetToolTip(statistics, "Delivered JPEG frames and payload bandwidth. Latency is a round trip to the relay, not the remote computer.");
            Deactivate += (_, _) => surface.Release();
            FormClosed += (_, _) => { session.Dispose(); CloseFrames(); };
            refresh.Tick += (_, _) =>
            {
                Bitmap? current;
                // The frame is taken and the field cleared inside the lock, so a bitmap is never
                // both pending and held by the surface, which then disposes it.
                lock (pendingGate)
                {
                    current = pending;
                    pending = null;
                }
                if (current != null)
                {
                    surface.SetFrame(current);
                }
            };
            refresh.Start();
            telemetry.Tick += (_, _) => UpdateStatistics();
            telemetry.Start();
            // First sync of the controls with the session's current state.
            UpdateQuality();
            UpdatePermission();
            UpdateStatistics();
        }

        public void OfferFrame(byte[] bytes)
        {
            // Decoding runs outside the lock, so a slow decode does not hold up the timer's take.
            var decoded = ScreenCapture.Decode(bytes);
            lock (pendingGate)
            {
                // Once closed, no timer will take the frame, so it is disposed here.
                if (closed)
                {
                    decoded.Dispose();
                    return;
                }

                pending?.Dispose();
                pending = decoded;
            }
        }

        public void UpdatePermission()
        {
            // The checkbox follows CanControl, while the surface and Type text follow
            // CanSendInput. Status text covers three cases: control with input on, control with
            // input off, and view only.
            surface.ControlAllowed = session.CanSendInput;
            input.Enabled = session.CanControl;
            typeText.Enabled = session.CanSendInput;
            status.Text = (session.CanControl ? (session.CanSendInput ? "Control enabled • Click the screen to type" : "Your input is off • Viewing continues") : "View only • Client controls permissions") + " • " + session.DisplayLabel;
            if (!session.CanSendInput)
            {
                surface.Release();
            }
            surface.Invalidate();
        }

        public void UpdateQuality()
        {
            updatingQuality = true;
            quality.SelectedItem = session.Quality;
            updatingQuality = false;
            // The quality choice is only usable while the session is active.
            quality.Enabled = session.Active;
        }

        private void UpdateStatistics()
        {
            var sample = session.Statistics.Sample();
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            // Whole hours are counted from TotalHours, so a session longer than a day keeps its days.
            var elapsed = ((int)sample.Duration.TotalHours).ToString("00", culture) + sample.Duration.ToString(@"\:mm\:ss", culture);
            var latency = sample.RelayLatencyMs is { } millis
                ? millis.ToString("0", culture) + " ms"
                : "measuring…";
            // A width of 0 means no screen size is known yet.
            statistics.Text = $"{elapsed}   •   {sample.FramesPerSecond.ToString("0.0", culture)} fps   •   {sample.KilobytesPerSecond.ToString("0.0", culture)} KiB/s   •   Relay {latency}   •   {(sample.Width == 0 ? "Waiting for screen" : sample.Width + " × " + sample.Height)}   •   Ctrl+Alt+Esc releases focus";
        }

        private bool HandleShortcut(Keys keyData)
        {
            // Escape is used only to leave fullscreen; outside fullscreen it returns false and the
            // key can reach the remote side.
            if (keyData == Keys.F11)
            {
                ToggleFullscreen();
                return true;
            }

            if (keyData == Keys.Escape && full)
            {
                ToggleFullscreen();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Lets the shortcuts work whichever control has focus; when this returns true the key-down
        /// is consumed.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message message, Keys keyData) =>
            HandleShortcut(keyData) || base.ProcessCmdKey(ref message, keyData);

        public void ToggleFullscreen()
        {
            surface.Release();
            if (!full)
            {
                previousState = WindowState;
                // RestoreBounds gives the normal-state size when the window is maximized or
                // minimized, so the window comes back at a usable size.
                windowBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                Rectangle screen = Screen.FromControl(this).Bounds;
                // The state is set to Normal before the borderless window takes the screen's
                // bounds.
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                Bounds = screen;
                full = true;
                fullscreen.Text = "Exit fullscreen (F11)";
            }
            else
            {
                // The bounds are applied in Normal state first and the earlier state after them,
                // so a window that was maximized comes back maximized and keeps windowBounds as
                // its restore size.
                FormBorderStyle = FormBorderStyle.Sizable;
                WindowState = FormWindowState.Normal;
                Bounds = windowBounds;
                WindowState = previousState;
                full = false;
                fullscreen.Text = "Fullscreen (F11)";
            }
        }

        private void TypeText()
        {
            // Released first because the modal dialog takes focus from the surface.
            surface.Release();
            using Form dialog = new Form
            {
                Text = "Type on the remote computer",
                Size = new Size(500, 260),
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                Font = Font
            };
            // MaxLength caps what the user can type at 256 characters, as the help label says.
            TextBox editor = new TextBox { Multiline = true, Dock = DockStyle.Fill, MaxLength = 256, AcceptsReturn = true };
            Button send = new Button { Text = "Send text", Dock = DockStyle.Bottom, Height = 40, DialogResult = DialogResult.OK };
            Label help = new Label { Text = "Up to 256 characters. Text goes to the remote focused field.", Dock = DockStyle.Top, Height = 35 };
            dialog.Controls.Add(editor);
            dialog.Controls.Add(send);
            dialog.Controls.Add(help);
            // Cancel or empty text sends nothing.
            if (dialog.ShowDialog(this) == DialogResult.OK && editor.Text.Length > 0)
            {
                try
                {
                    session.QueueInput(new RemoteInput { Kind = InputKind.Text, Text = editor.Text });
                }
                catch (System.IO.InvalidDataException exception)
                {
                    MessageBox.Show(this, exception.Message, "Text not sent");
                }
            }

            // Focus returns to the surface so typing goes to the remote side again.
            surface.Focus();
        }

        private void CloseFrames()
        {
            // The timers stop first so no tick takes a frame after close. closed is set under the
            // lock, so a concurrent OfferFrame disposes its frame instead of storing it.
            refresh.Stop();
            telemetry.Stop();
            lock (pendingGate)
            {
                closed = true;
                pending?.Dispose();
                pending = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Can run after FormClosed already called it; the second pass finds pending null
                // and only repeats the stops.
                CloseFrames();
                refresh.Dispose();
                telemetry.Dispose();
                hints.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
