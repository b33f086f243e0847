/*
 * Main window of a remote-support client, with two roles: a person sharing their screen (the host)
 * and a technician connecting to it. The host gets a support code to pass on, and the technician
 * enters that code to request access. At most one SupportSession is held in `session`. Its network
 * events are passed to the UI thread through Ui, and each handler checks that the session is still
 * the current one, so events from a replaced session are dropped. StopSession is the single
 * teardown path, used by the stop button, session end, connect failure, display changes, Windows
 * lock and the global hotkey. If the server text contains "://", the client is in website mode and
 * needs a signed-in access token unless the address is loopback; otherwise the TCP port and
 * certificate pin fields apply.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows.Forms;
using ReagDesk.Core;

namespace ReagDesk.Client
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Passed to each SupportSession and used here only to record failed connection attempts.
        /// </summary>
        readonly ILog log;
        /// <summary>
        /// The active session, or null when idle. Event handlers compare their captured session to
        /// this field, so a session that StopSession has replaced can no longer change the UI.
        /// </summary>
        SupportSession session;
        /// <summary>
        /// Technician-side window, opened when a join is accepted. Frame packets reach it straight
        /// from the session's event thread through OfferFrame, not through Ui.
        /// </summary>
        ViewerForm viewer;
        /// <summary>
        /// The settings dialog is built once in BuildConnectionSettings and reopened on each click.
        /// `consent` is the open approval dialog, if any; ShowConsent closes an earlier one, so at
        /// most one is open.
        /// </summary>
        Form connectionSettings, consent;
        /// <summary>
        /// Set when the host receives a code and cleared by StopSession. SetBusy uses it to choose
        /// between showing the share button and the invitation panel.
        /// </summary>
        bool hasInvitation;
        /// <summary>
        /// True only if RegisterHotKey succeeded. This decides whether the hotkey is unregistered
        /// later and which stop hint the host sees.
        /// </summary>
        bool hotkey;

        /// <summary>
        /// Registers a system-wide hotkey whose presses arrive in WndProc for this window's handle.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool RegisterHotKey(
                IntPtr window,
                int id,
                uint modifiers,
                uint key);


        /// <summary>
        /// Releases the hotkey registered with the same window handle and id.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool UnregisterHotKey(
                IntPtr window,
                int id);

        /// <summary>
        /// The server and pin boxes are placed in the connection settings dialog, not on the main
        /// form. `code` shows the host's support code, or a status phrase once sharing starts.
        /// </summary>
        readonly TextBox
            server = new TextBox(),
            pin = new TextBox(),
            code = new TextBox
            {
                ReadOnly = true,
                TextAlign = HorizontalAlignment.Center,
                Name = "SupportCode",
                AccessibleName = "Your support code"
            };

        /// <summary>
        /// Occupies exactly the same bounds as the share button, and the two are shown alternately,
        /// so the code appears where the button was.
        /// </summary>
        readonly Panel
            invitation = new Panel
            {
                Visible = false,
                BackColor = Color.FromArgb(241, 245, 249),
                Name = "Invitation"
            };

        /// <summary>
        /// Copies the code in display form; it is disabled until a code arrives and again once
        /// sharing starts.
        /// </summary>
        readonly Button
            copy = new Button
            {
                Text = "Copy",
                AccessibleName = "Copy support code"
            };

        /// <summary>
        /// These length limits only cap typing; the code and name are still checked by Protocol in
        /// StartSession.
        /// </summary>
        readonly TextBox
            remoteCode = new TextBox
            {
                MaxLength = 32
            },
            name = new TextBox
            {
                MaxLength = 40,
                Text = "Support technician"
            };

        /// <summary>
        /// Holds DisplayTarget items, listed by their Label; RefreshDisplays refills it and tries
        /// to keep the current selection.
        /// </summary>
        readonly ComboBox displays = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            DisplayMember = nameof(DisplayTarget.Label),
            Name = "SharedDisplay",
            AccessibleName = "Screen to share"
        };

        /// <summary>
        /// Share and connect both call StartSession, with the role flag true or false. Stop starts
        /// hidden and is shown only while busy.
        /// </summary>
        readonly Button
                share = ActionButton("Share my screen", Blue),
                connect = ActionButton("Connect to client", Blue),
                stop = ActionButton(
                        "Stop session",
                        Color.FromArgb(190, 38, 54)),
                settingsArrow = new Button
                {
                    Text = "▸ Connection settings",
                    Name = "ConnectionSettings",
                    AccessibleName = "Open connection settings",
                    Width = 185,
                    FlatStyle = FlatStyle.Flat,
                    ForeColor = Color.FromArgb(91, 110, 132),
                    Cursor = Cursors.Hand
                };


        /// <summary>
        /// Its value is the default for the consent dialog's control checkbox. While a session
        /// exists, user changes are sent to it live.
        /// </summary>
        readonly CheckBox control = new CheckBox
        {
            Text = "Allow keyboard and mouse control",
            Checked = true,
            AutoSize = true
        };

        /// <summary>
        /// Single status line for all prompts, progress and error messages.
        /// </summary>
        readonly Label
            state = new Label
            {
                Text = "Sign in above to get started.",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };

        /// <summary>
        /// The range matches valid TCP ports, so a configured value is assigned only after the
        /// constructor checks the same bounds.
        /// </summary>
        readonly NumericUpDown port = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 65535,
            Value = 8443
        };

        /// <summary>
        /// Raised while code sets `control.Checked` from a session message, so the CheckedChanged
        /// handler does not send that value back to the session.
        /// </summary>
        bool updating;
        readonly Button signIn = new Button
        {
            Text = "Sign in with Google",
            Height = 30,
            Width = 170
        };
        readonly Label accountLabel = new Label
        {
            AutoEllipsis = true,
            Text = "Sign in to get started",
            Width = 340,
            Height = 25
        };
        /// <summary>
        /// The access token is valid only for the address in `signedInServer` and until
        /// `accountExpires`. It is cleared when the server text changes and after any failed
        /// connection.
        /// </summary>
        string accessToken;
        string signedInServer;
        DateTimeOffset accountExpires;

        /// <summary>
        /// BuildLayout runs first because it creates and places the server, port and pin boxes that
        /// the settings below fill in.
        /// </summary>
        public MainForm(ILog logger)
        {
            log = logger;
            Text = "ReagDesk 0.4.4 • Remote support";
            ClientSize = new Size(1000, 550);
            MinimumSize = new Size(1016, 589);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10);
            ForeColor = Ink;
            BackColor = Color.FromArgb(242, 246, 251);
            AutoScaleMode = AutoScaleMode.Dpi;
            BuildLayout();
            RefreshDisplays();
            // Relay host: the environment variable wins, then app config, then localhost.
            server.Text = Setting(
                    "REAGDESK_RELAY_HOST",
                    "RelayHost",
                    "localhost");
            int value;

            // The parsed port is applied only if it is within 1–65535. Assigning an out-of-range
            // value to a NumericUpDown throws, so "70000" or a non-number leaves the default 8443
            // in place.
            if (
                    int.TryParse(
                            Setting(
                                "REAGDESK_RELAY_PORT",
                                "RelayPort",
                                "8443"),
                        out value) &&
                        value >= 1 &&
                        value <= 65535)
            {
                port.Value = value;
            }

            pin.Text = Setting("REAGDESK_CERT_SHA256",
                    "CertificatePin",
                    "");

            // Website addresses can be long URLs, so the server box allows far more than a host
            // name needs.
            server.MaxLength = 2048;
            // Runs on every edit. Any change to the trimmed address makes it differ from
            // `signedInServer`, so the sign-in is dropped and must be repeated.
            server.TextChanged += delegate
            {
                UpdateTransportFields();
            };
            UpdateTransportFields();

            // Focus goes to sign-in only when it is enabled, which happens in website mode with no
            // session.
            Shown += delegate
            {
                if (signIn.Enabled)
                {
                    signIn.Focus();
                }
            };

            // The bool result is ignored here; the state label and account label already show the
            // outcome.
            signIn.Click += delegate
            {
                SignInAccount();
            };

            settingsArrow.Click += delegate
            {
                connectionSettings.ShowDialog(this);
            };

            // Async handlers, so the form stays responsive while the connection is made;
            // StartSession reports its own errors in the status line.
            share.Click += async delegate { await StartSession(true); };
            connect.Click += async delegate { await StartSession(false); };
            stop.Click += delegate { StopSession("Session stopped. Start again to get a new code."); };

            // Ignored while no session exists or while `updating` marks a change made by code
            // rather than by the user.
            control.CheckedChanged += async delegate
            {
                if (!updating && session != null)
                {
                    await session.SetControl(control.Checked);
                }
            };

            // Disposes the session and closes both windows. The `session` field is not cleared
            // here, because the form is going away.
            FormClosing += delegate
            {
                session?.Dispose();
                consent?.Close();
                viewer?.Close();
            };

            // SystemEvents are static, so these handlers hold the form alive until Dispose removes
            // them.
            Microsoft.Win32.SystemEvents.SessionSwitch += SessionSwitched;

            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += DisplaysChanged;
        }

        /// <summary>
        /// Returns the first non-null value among the environment variable, the appSettings entry
        /// and the fallback.
        /// </summary>
        static string Setting(
                string env,
                string key,
                string fallback)
        {
            return Environment.GetEnvironmentVariable(env)
                ?? ConfigurationManager.AppSettings[key]
                ?? fallback;
        }

        /// <summary>
        /// Any text containing "://" counts as a website address, whatever the scheme. Real URL
        /// checking happens in StartSession through RelayEndpoint.Parse.
        /// </summary>
        bool WebsiteConnection
        {
            get
            {
                return server.Text.Contains("://");
            }
        }

        /// <summary>
        /// With a session running, all three controls are disabled. When idle, port and pin are
        /// usable only in TCP mode and sign-in only in website mode.
        /// </summary>
        void UpdateTransportFields()
        {
            port.Enabled = session == null && !WebsiteConnection;
            pin.Enabled = session == null && !WebsiteConnection;
            signIn.Enabled = session == null && WebsiteConnection;

            // This comparison against the trimmed text is what ties the token to one address.
            // Editing the address resets the account display as well.
            if (signedInServer != server.Text.Trim())
            {
                accessToken = null;
                accountLabel.Text = "Sign in to get started";
                signIn.Text = "Sign in with Google";
            }
        }

        /// <summary>
        /// Shows the sign-in dialog for the current address and returns true only when it ends with
        /// OK. On success it stores the token, expiry and bound address that StartSession checks
        /// before connecting.
        /// </summary>
        bool SignInAccount()
        {
            // Signing in is refused mid-session and in TCP mode, where no token is used.
            if (!WebsiteConnection || session != null)
            {
                return false;
            }

            try
            {
                using (AccountSignIn dialog = new AccountSignIn(
                        server.Text.Trim()))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return false;
                    }

                    accessToken = dialog.AccessToken;
                    signedInServer = server.Text.Trim();
                    accountExpires = dialog.Expires;
                    accountLabel.Text = dialog.Email;
                    signIn.Text = "Switch account";
                    state.Text = "Signed in • " +
                        "Ready to receive or provide support.";

                    return true;
                }
            }
            catch (ArgumentException)
            {
                state.Text = "Open Connection settings and check " +
                    "the website address.";

                return false;
            }
        }

        /// <summary>
        /// Shared style for the large coloured action buttons, including the accept and decline
        /// buttons in the consent dialog.
        /// </summary>
        static Button ActionButton(string text, Color color)
        {
            return new Button
            {
                Text = text,
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Height = 44,
                Width = 200,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI Semibold", 10),
                FlatAppearance = { BorderSize = 0 }
            };
        }

        /// <summary>
        /// Creates a fixed-position label in the form's ink colour; bold selects the semibold font.
        /// </summary>
        static Label LabelAt(string text, int x, int y, int width, int height, float size = 10, bool bold = false)
        {
            return new Label
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(width, height),
                Font = new Font(bold ? "Segoe UI Semibold" : "Segoe UI", size),
                ForeColor = Ink
            };
        }

        /// <summary>
        /// Builds the header with its account area, the footer with status and buttons, and the
        /// two-column receive/provide area. The fill layout is added before the footer and header
        /// so that, in WinForms docking order, the edge panels claim their space first and the
        /// layout fills the rest.
        /// </summary>
        void BuildLayout()
        {
            Panel header = new Panel { Dock = DockStyle.Top, Height = 88, BackColor = Ink, TabIndex = 0 };
            Label title = LabelAt("ReagDesk", 28, 12, 300, 38, 23, true); title.ForeColor = Color.White;
            Label sub = LabelAt("Remote support. A little closer.", 30, 54, 600, 24);
            sub.ForeColor = Color.FromArgb(190, 209, 235);
            header.Controls.Add(title); header.Controls.Add(sub);


            Panel account = new Panel
            {
                Dock = DockStyle.Right,
                Width = 380,
                TabIndex = 0
            };

            signIn.SetBounds(184, 12, 170, 34);
            signIn.BackColor = Color.White;
            signIn.ForeColor = Ink;
            signIn.FlatStyle = FlatStyle.Flat;
            signIn.Cursor = Cursors.Hand;
            signIn.FlatAppearance.BorderSize = 0;

            accountLabel.SetBounds(14, 53, 340, 25);
            accountLabel.ForeColor = Color.FromArgb(213, 226, 245);
            accountLabel.TextAlign = ContentAlignment.MiddleRight;
            account.Controls.Add(signIn);
            account.Controls.Add(accountLabel);
            header.Controls.Add(account);

            // The subtitle label is wide enough to reach under the right-docked account panel;
            // bringing the panel to the front keeps the sign-in button drawn over it.
            account.BringToFront();

            Panel footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 60,
                Padding = new Padding(28, 8, 28, 8),
                BackColor = Color.White,
                TabIndex = 2
            };
            // The stop button is docked right after the settings link, so it sits at the far right
            // with the status label filling what remains.
            stop.Dock = DockStyle.Right;
            stop.Width = 170;
            stop.Enabled = false;
            stop.Visible = false;
            settingsArrow.Dock = DockStyle.Right;
            settingsArrow.FlatAppearance.BorderSize = 0;
            footer.Controls.Add(state);
            footer.Controls.Add(settingsArrow);
            footer.Controls.Add(stop);

            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24, 14, 24, 10),
                ColumnCount = 2,
                RowCount = 1,
                TabIndex = 1
            };

            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            Panel receive = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(0, 0, 10, 14) };
            Panel provide = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(10, 0, 0, 14) };
            receive.Controls.Add(LabelAt("RECEIVE SUPPORT", 22, 18, 380, 24, 9, true));
            receive.Controls.Add(LabelAt("Your screen, your permission", 22, 49, 400, 35, 17, true));
            receive.Controls.Add(LabelAt("Share the code with a technician you trust.\nYou approve the connection before sharing starts.", 22, 88, 400, 44));
            receive.Controls.Add(LabelAt("Screen to share", 22, 136, 400, 22));
            displays.SetBounds(22, 160, 407, 30);
            receive.Controls.Add(displays);

            // Same rectangle as the share button, set below; SetBusy and HandleMessage show one or
            // the other.
            invitation.SetBounds(22, 202, 407, 50);
            code.SetBounds(12, 13, 305, 28);
            code.Font = new Font("Consolas", 13);
            code.BackColor = invitation.BackColor;
            code.BorderStyle = BorderStyle.None;
            copy.SetBounds(331, 8, 64, 34);
            copy.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            invitation.Controls.Add(code);
            invitation.Controls.Add(copy);

            // The code text is normalised and re-formatted before copying. Text that is not a
            // code, such as an empty box or "Sharing your screen", raises InvalidDataException,
            // and a clipboard failure raises ExternalException; both are shown as a hint instead
            // of crashing.
            copy.Click += delegate
            {
                try
                {
                    Clipboard.SetText(Protocol.DisplayCode(Protocol.NormalizeCode(code.Text)));
                    state.Text = "Code copied. Share it only with your technician.";
                }
                catch (Exception exception) when (exception is ExternalException || exception is InvalidDataException)
                {
                    state.Text = "Start sharing first, or select the code and copy it manually.";
                }
            };

            control.Location = new Point(22, 273);
            share.SetBounds(22, 202, 407, 50);
            receive.Controls.Add(invitation);
            receive.Controls.Add(control);
            receive.Controls.Add(share);
            provide.Controls.Add(LabelAt("PROVIDE SUPPORT", 22, 18, 380, 24, 9, true));
            provide.Controls.Add(LabelAt("Connect to your client", 22, 49, 400, 35, 17, true));
            provide.Controls.Add(LabelAt("Client's support code", 22, 94, 380, 24));
            remoteCode.SetBounds(22, 122, 400, 30);
            remoteCode.Font = new Font("Consolas", 12);
            provide.Controls.Add(LabelAt("Your name (shown to the client)", 22, 164, 400, 24));
            name.SetBounds(22, 192, 400, 30);
            connect.Location = new Point(22, 286);
            provide.Controls.Add(LabelAt("Choose picture quality during support.\nUse fullscreen for a closer look.", 22, 234, 400, 44));
            provide.Controls.Add(remoteCode);
            provide.Controls.Add(name);
            provide.Controls.Add(connect);

            // Must run before the boxes are used, because it gives server, port and pin their
            // parent and position.
            BuildConnectionSettings();

            layout.Controls.Add(receive, 0, 0);
            layout.Controls.Add(provide, 1, 0);
            Controls.Add(layout);
            Controls.Add(footer);
            Controls.Add(header);
        }

        /// <summary>
        /// The server, port and pin boxes are the same instances the main form reads, so edits take
        /// effect immediately. Done is both the accept and cancel button, which lets Enter or Esc
        /// close the dialog with nothing to undo.
        /// </summary>
        void BuildConnectionSettings()
        {
            connectionSettings = new Form
            {
                Text = "ReagDesk • Connection settings",
                Name = "ConnectionSettingsDialog",
                ClientSize = new Size(680, 292),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                Font = Font,
                AutoScaleMode = AutoScaleMode.Dpi,
                BackColor = Color.White
            };

            connectionSettings.Controls.Add(LabelAt(
                    "Already set up for you",
                    22,
                    18,
                    620,
                    28,
                    15,
                    true));

            connectionSettings.Controls.Add(LabelAt(
                    "Change these settings only if your support provider asks you to.",
                    22,
                    53,
                    630,
                    24));

            connectionSettings.Controls.Add(LabelAt(
                    "Website / server",
                    22,
                    96,
                    150,
                    24));

            server.SetBounds(180, 93, 475, 28);
            server.AccessibleName = "Website / server";

            connectionSettings.Controls.Add(LabelAt(
                    "TCP port",
                    22,
                    136,
                    150,
                    24));

            port.SetBounds(180, 133, 90, 28);

            connectionSettings.Controls.Add(LabelAt(
                    "TCP certificate pin",
                    22,
                    176,
                    155,
                    24));

            pin.SetBounds(180, 173, 475, 28);

            connectionSettings.Controls.Add(LabelAt(
                    "TCP settings are only used with a private relay server.",
                    22,
                    212,
                    500,
                    24,
                    9));

            Button done = new Button
            {
                Text = "Done",
                DialogResult = DialogResult.OK,
                Location = new Point(550, 240),
                Size = new Size(105, 36)
            };

            connectionSettings.Controls.Add(server);
            connectionSettings.Controls.Add(port);
            connectionSettings.Controls.Add(pin);
            connectionSettings.Controls.Add(done);
            connectionSettings.AcceptButton = done;
            connectionSettings.CancelButton = done;
        }

        /// <summary>
        /// Validates inputs, makes sure a valid sign-in exists in website mode, then creates and
        /// starts a session. Validation comes first so a bad code, name, display, address or pin is
        /// reported without touching the current state. The host flag selects which side's fields
        /// are checked.
        /// </summary>
        async Task StartSession(bool host)
        {
            string normalized = null, technician = null;

            try
            {
                if (!host)
                {
                    normalized = Protocol.NormalizeCode(remoteCode.Text);
                    technician = Protocol.ValidateName(name.Text);
                }
                else
                {
                    // A host needs a selected screen; ValidateCurrent can also raise
                    // DisplayChangedException if the chosen screen no longer matches.
                    if (displays.SelectedItem == null)
                    {
                        throw new InvalidDataException(
                                "No display is available to share.");
                    }

                    ((DisplayTarget)displays.SelectedItem).ValidateCurrent();
                }

                // Parse is called only so it throws on a bad address. In TCP mode the pin is
                // checked the same way.
                if (WebsiteConnection)
                {
                    RelayEndpoint.Parse(server.Text);
                }
                else
                {
                    WireConnection.NormalizePin(pin.Text);
                }

                // This runs after the transport checks, so an empty server in TCP mode is still
                // caught here with a clear message.
                if (string.IsNullOrWhiteSpace(server.Text))
                {
                    throw new ArgumentException(
                            "Enter your HTTPS support website or" +
                            " relay hostname.");
                }
            }
            catch (Exception exception) when (
                exception is InvalidDataException ||
                exception is ArgumentException ||
                exception is DisplayChangedException)
            {
                // Every validation failure also refreshes the screen list, so a stale display
                // entry is replaced before the next attempt.
                state.Text = exception.Message;
                RefreshDisplays();
                return;
            }

            // Guards against a second click starting another session while one exists.
            if (session != null)
            {
                return;
            }

            if (WebsiteConnection)
            {
                // Loopback websites skip sign-in. Other addresses need a token bound to this exact
                // trimmed address that has not expired; otherwise the sign-in dialog opens, and
                // cancelling it aborts the start.
                bool loopbackWebsite =
                    new Uri(server.Text.Trim()).IsLoopback;

                if (!loopbackWebsite &&
                    (
                        accessToken == null ||
                        signedInServer != server.Text.Trim() ||
                        accountExpires <= DateTimeOffset.UtcNow
                    ) &&
                    !SignInAccount())
                {
                    return;
                }
            }

            // The field is set before Start so that events raised during Start already pass the
            // `session == current` checks. SetBusy locks the inputs right away.
            SupportSession current = new SupportSession(host, log, host ? (DisplayTarget)displays.SelectedItem : null);
            session = current;
            SetBusy(true);
            state.Text = "Connecting…";
            // Frames go straight to the viewer on the event thread to avoid a UI round-trip per
            // frame. Every other packet is passed to the UI thread and handled only if this
            // session is still current.
            current.Message += packet =>
            {
                if (packet.Type == MessageType.Frame)
                {
                    viewer?.OfferFrame(packet.Payload);
                    return;
                }

                Ui(() =>
                {
                    if (session == current)
                    {
                        HandleMessage(current, packet, host);
                    }
                });
            };
            // Ends the UI side only if this session has not already been replaced or stopped.
            current.Ended += text =>
            {
                Ui(() =>
                {
                    if (session == current)
                    {
                        StopSession(text);
                    }
                });
            };

            try
            {
                // The pin is passed only in TCP mode. The code and name stay null for a host, and
                // the token may be null for a loopback website.
                await current.Start(
                    server.Text.Trim(),
                    (int)port.Value,
                    WebsiteConnection ? null : pin.Text,
                    normalized,
                    technician,
                    accessToken);

                // A technician whose session is not yet Active after Start has reached the relay
                // but still needs the client's approval.
                if (session == current && !host && !current.Active)
                {
                    state.Text = "Waiting for your client to approve…";
                }
            }
            catch (Exception exception)
            {
                // Only the exception type name and a fresh random id are logged; the message and
                // the connection details are left out.
                log.Write("WARN",
                    "connect_failed",
                    Guid.NewGuid().ToString("N"),
                    exception.GetType().Name,
                    0);

                // Clearing the token forces a new sign-in on the next attempt, since a failure may
                // come from the account no longer being approved.
                accessToken = null;
                accountLabel.Text = "Sign in again to check " +
                    "account approval.";

                // The session may already have been replaced or stopped during Start; only the
                // current one is torn down. Certificate failures get their own message.
                if (session == current)
                {
                    StopSession(exception is AuthenticationException
                        ? "Certificate validation failed. Check the server name, certificate, and pin."
                        : "Could not connect. Check your account approval, website address and network, then sign in again.");
                }
            }
        }

        /// <summary>
        /// Applies a control packet to the UI for the host or technician role. The payload is read
        /// as a ControlMessage before the switch, whatever its type.
        /// </summary>
        void HandleMessage(SupportSession current, Packet packet, bool host)
        {
            ControlMessage message = packet.Read<ControlMessage>();

            switch (packet.Type)
            {
                // The host's code has arrived: it is shown in display form, and the invitation
                // panel replaces the share button.
                case MessageType.CreatePin:
                    code.Text = Protocol.DisplayCode(message.Code);
                    hasInvitation = true;
                    invitation.Visible = true;
                    share.Visible = false;
                    share.Text = "Share my screen";
                    copy.Enabled = true;
                    state.Text = "Share this code with your technician. Waiting for their request…";
                    break;

                case MessageType.JoinRequest:
                    ShowConsent(current, message.Name);
                    break;

                // Approval completed. The host's checkbox is set to the control level actually
                // granted, under `updating` so it is not echoed back. The technician gets a new
                // viewer window.
                case MessageType.Accepted:
                    consent?.Close();
                    consent = null;
                    if (host)
                    {
                        code.Text = "Sharing your screen";
                        copy.Enabled = false;
                        updating = true;
                        control.Checked = message.AllowControl;
                        updating = false;
                        state.Text = "Sharing " + current.DisplayLabel + (hotkey ? " • Ctrl+Alt+F12 stops sharing." : " • Use Stop session to disconnect.");
                    }
                    else
                    {
                        viewer = new ViewerForm(current);
                        viewer.Show(this);
                        state.Text = "Connected • The client can stop the session at any time.";
                    }
                    break;

                // For the host this always forces view-only. The technician only refreshes the
                // viewer's permission display.
                case MessageType.ControlChanged:
                    if (host)
                    {
                        updating = true;
                        control.Checked = false;
                        updating = false;
                        state.Text = "Windows blocked input. View only is active; ask the client to handle UAC.";
                    }
                    else
                    {
                        viewer?.UpdatePermission();
                    }
                    break;

                // Only the technician's viewer shows quality; the host ignores this message.
                case MessageType.QualityChanged:
                    if (!host)
                    {
                        viewer?.UpdateQuality();
                    }

                    break;
            }
        }

        /// <summary>
        /// Shows the host a non-modal, topmost approval dialog for a join request, with the main
        /// control checkbox as the default. The `decided` flag makes closing the window without
        /// choosing count as a decline, but only while this session is current and not yet active.
        /// </summary>
        void ShowConsent(SupportSession current, string technician)
        {
            consent?.Close();

            Form dialog = new Form
            {
                Text = "ReagDesk • Connection request",
                ClientSize = new Size(580, 300),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                Font = Font,
                TopMost = true,
                BackColor = Color.White
            };

            consent = dialog;
            CheckBox access = new CheckBox
            {
                Text = "Also allow keyboard and mouse control",
                Checked = control.Checked,
                AutoSize = true,
                Location = new Point(24, 188)
            };
            Button accept = ActionButton("Accept", Blue);
            accept.SetBounds(24, 240, 250, 38);
            Button decline = ActionButton(
                    "Decline",
                    Color.FromArgb(100, 116, 139));

            decline.SetBounds(298, 240, 250, 38);

            bool decided = false;

            dialog.Controls.Add(LabelAt("Allow this support session?", 24, 20, 480, 35, 18, true));
            dialog.Controls.Add(LabelAt(technician + " wants to view:\n" + current.DisplayLabel + "\nThis name is not verified. Only accept if you expect this person.", 24, 69, 530, 105));
            // The checkbox value is read before Close so the choice is kept, and `decided` is set
            // first so the FormClosed handler does not also send a decline.
            accept.Click += async delegate
            {
                decided = true;
                bool allow = access.Checked;
                dialog.Close();
                await current.Decide(true, allow);
            };
            decline.Click += async delegate
            {
                decided = true;
                dialog.Close();
                await current.Decide(false, false);
            };
            // Also runs when StopSession closes the dialog. By then `session` is null, so no
            // decision is sent for a torn-down session.
            dialog.FormClosed += async delegate
            {
                if (!decided && session == current && !current.Active)
                {
                    await current.Decide(false, false);
                }
            };
            dialog.Controls.Add(access);
            dialog.Controls.Add(accept);
            dialog.Controls.Add(decline);
            dialog.Show(this);
            dialog.Activate();
            state.Text = "A technician is requesting access. Approval expires after 60 seconds.";
        }

        /// <summary>
        /// Sets every input's enabled state for the busy or idle state. UpdateTransportFields runs
        /// last on purpose: it re-applies the mode rules, so in website mode going idle, port and
        /// pin are enabled by the first statement and then disabled again.
        /// </summary>
        void SetBusy(bool busy)
        {
            remoteCode.Enabled =
                name.Enabled =
                pin.Enabled =
                port.Enabled =
                server.Enabled = !busy;

            connect.Enabled = share.Enabled = !busy;

            displays.Enabled = !busy;

            settingsArrow.Enabled = !busy;
            stop.Enabled = busy;
            stop.Visible = busy;
            share.Visible = !hasInvitation;
            invitation.Visible = hasInvitation;
            // While a host waits for its code the button reads "Getting your code…"; in every
            // other case it returns to its normal label.
            share.Text = busy && session != null && session.IsHost && !hasInvitation ? "Getting your code…" : "Share my screen";
            UpdateTransportFields();
        }

        /// <summary>
        /// Clears `session` before disposing it, so any callback raised during disposal fails the
        /// identity check and cannot run StopSession again. It then closes the dialogs, clears the
        /// code and returns the UI to idle. Calling it with no session just resets the UI and shows
        /// the message.
        /// </summary>
        void StopSession(string message)
        {
            SupportSession current = session;
            session = null;
            current?.Dispose();

            consent?.Close();
            consent = null;
            viewer?.Close();
            viewer = null;
            code.Text = "";
            hasInvitation = false;
            copy.Enabled = false;
            state.Text = message;
            SetBusy(false);
        }

        /// <summary>
        /// Only disposes the current session. The field and the controls stay as they are until
        /// StopSession runs.
        /// </summary>
        public void EndRemoteAccess()
        {
            session?.Dispose();
        }
        /// <summary>
        /// Refills the screen list. It selects the first entry, then moves the selection to the
        /// entry whose DeviceName matches the previous choice, if one still exists. With no
        /// screens, nothing is selected and StartSession reports that.
        /// </summary>
        void RefreshDisplays()
        {
            string selected = (displays.SelectedItem as DisplayTarget)
                    ?.DeviceName;

            displays.Items.Clear();

            foreach (DisplayTarget display in DisplayTarget.Available())
            {
                displays.Items.Add(display);
            }

            if (displays.Items.Count > 0)
            {
                displays.SelectedIndex = 0;

                foreach (DisplayTarget display in displays.Items)
                {
                    if (display.DeviceName == selected)
                    {
                        displays.SelectedItem = display;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Only host sessions are affected. The old session is disposed at once on the event's
        /// thread, and the UI reset is sent to the UI thread, where it applies only if that session
        /// is still the current one.
        /// </summary>
        void DisplaysChanged(object sender, EventArgs e)
        {
            SupportSession old = session;

            // If the shared desktop geometry changes, capture coordinates are
            // no longer valid. Close immediately so no later frame is mapped
            // against the wrong monitor origin or size.

            if (old != null && old.IsHost)
            {
                old.Dispose();
            }

            Ui(() =>
            {
                if (old != null && old.IsHost && old == session)
                {
                    StopSession("Display layout changed. Choose a screen and start a new session.");
                }

                RefreshDisplays();
            });
        }
        /// <summary>
        /// Posts the action to the UI thread without waiting. If the form is disposed or has no
        /// handle yet, the action is silently dropped.
        /// </summary>
        void Ui(Action action)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            try
            {
                BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
                // The form disposed between check and marshal.
            }
        }
        /// <summary>
        /// Locking, logging off or disconnecting always ends the session. Disposal happens at once
        /// on the event's thread, and the UI reset follows on the UI thread even when no session
        /// was running.
        /// </summary>
        void SessionSwitched(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLock ||
                e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLogoff ||
                e.Reason == Microsoft.Win32.SessionSwitchReason.RemoteDisconnect ||
                e.Reason == Microsoft.Win32.SessionSwitchReason.ConsoleDisconnect)
            {
                // Capture and input must die before Windows asks for another
                // secure desktop. Do not attempt to reconnect after unlock.
                session?.Dispose();

                Ui(() =>
                {
                    StopSession("Windows session locked or disconnected. Start a new support session after unlocking.");
                });
            }
        }
        /// <summary>
        /// Registers hotkey id 1 system-wide for this handle; the status text advertises it as
        /// Ctrl+Alt+F12. If registration fails, for example because the combination is already
        /// taken, `hotkey` stays false and the host is told to use Stop session.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            hotkey = RegisterHotKey(
                    Handle,
                    1,
                    0x0002u | 0x0001u | 0x4000u,
                    123);
        }
        /// <summary>
        /// Unregisters before the base class destroys the handle the registration belongs to.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            if (hotkey)
            {
                UnregisterHotKey(Handle, 1);
            }

            base.OnHandleDestroyed(e);
        }
        /// <summary>
        /// A hotkey message carrying id 1 stops the session whether or not one is running. The
        /// message is still passed to the base handler.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            if (message.Msg == 0x0312)
            {
                if (message.WParam.ToInt32() == 1)
                {
                    StopSession("Emergency stop • Session disconnected.");
                }
            }

            base.WndProc(ref message);
        }
        /// <summary>
        /// Removes the static SystemEvents handlers so the form can be collected, and disposes the
        /// session and the reusable settings dialog.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Microsoft.Win32.SystemEvents.SessionSwitch -= SessionSwitched;

                Microsoft.Win32.SystemEvents.DisplaySettingsChanged
                    -= DisplaysChanged;

                session?.Dispose();
                connectionSettings?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Shared palette: Ink for text and the header, Blue for the main action buttons.
        /// </summary>
        static readonly Color Ink = Color.FromArgb(25, 42, 65), Blue = Color.FromArgb(36, 89, 225);
    }
}
