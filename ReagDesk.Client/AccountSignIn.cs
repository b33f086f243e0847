/*
 * Runs a browser sign-in against the support website and exchanges the code it returns for an
 * access token. The constructor checks the address and builds a fixed dialog. Showing the dialog
 * starts SignIn, which gets the authorization address from BrowserSignIn, opens it and waits for
 * the code, then hands the code and the verifier to Exchange. Closing the dialog cancels the
 * shared token, which stops the wait or aborts the token request, and only a completed exchange
 * sets DialogResult to OK.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ReagDesk.Core;

namespace ReagDesk.Client
{
    /// <summary>
    /// Signs in to the support website in the browser and trades the code it returns for an access
    /// token. Closes with OK once AccessToken, Email and Expires are set.
    /// </summary>
    public sealed class AccountSignIn : Form
    {
        private readonly Uri site;
        /// <summary>
        /// Cancelled when the form closes; both the browser wait and the token upload observe it.
        /// </summary>
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        /// <summary>
        /// Read-only, so the user can copy the sign-in address when the browser does not open by
        /// itself.
        /// </summary>
        private readonly TextBox address = new TextBox { ReadOnly = true, Name = "SignInAddress", AccessibleName = "Sign-in address" };
        private readonly Label status = new Label { Text = "Waiting for the browser sign-in…", AutoEllipsis = true };

        public string AccessToken { get; private set; }
        public string Email { get; private set; }
        public DateTimeOffset Expires { get; private set; }

        public AccountSignIn(string website)
        {
            // Throws ArgumentException for an address that is not an HTTPS (or loopback) website.
            RelayEndpoint.Parse(website);
            site = new Uri(website.Trim());
            Text = "ReagDesk • Sign in";
            ClientSize = new Size(580, 240);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", 10);
            BackColor = Color.White;
            var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            Controls.Add(new Label { Text = "Sign in to your support website", Font = new Font("Segoe UI Semibold", 15), Bounds = new Rectangle(22, 16, 530, 32) });
            Controls.Add(new Label { Text = "Your browser opens the sign-in page. If it does not, open this address:", Bounds = new Rectangle(22, 58, 540, 24) });
            address.SetBounds(22, 86, 536, 28);
            status.SetBounds(22, 128, 536, 48);
            cancelButton.SetBounds(453, 188, 105, 36);
            Controls.Add(address);
            Controls.Add(status);
            Controls.Add(cancelButton);
            CancelButton = cancelButton;
            // Sign-in starts only once the dialog is visible, so its status and address updates
            // can be seen.
            Shown += async delegate { await SignIn(); };
            FormClosed += delegate { cancel.Cancel(); };
        }

        private async Task SignIn()
        {
            // Closing the dialog ends up here as OperationCanceledException and is ignored. Reply
            // problems, such as a bad reply, a missing key, a wrong type or an unreadable number,
            // show a generic message, but only while the dialog is still open.
            // InvalidOperationException and TimeoutException, as the wait raises for a pending
            // account or a timeout, show their own message.
            try
            {
                using (var browser = new BrowserSignIn())
                {
                    var uri = browser.AuthorizationUri(site);
                    address.Text = uri.AbsoluteUri;
                    // A browser that fails to launch does not end the sign-in, because the address
                    // is already in the text box and the wait below still runs.
                    try { Process.Start(uri.AbsoluteUri); }
                    catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException || ex is FileNotFoundException)
                    { status.Text = "Open the address above in your browser to sign in."; }
                    // Finishes only when the local callback brings a code for this sign-in's
                    // state.
                    string code = await browser.WaitAsync(cancel.Token);
                    status.Text = "Finishing sign-in…";
                    await Exchange(code, browser.Verifier);
                }
                // Reached only after Exchange has stored the token, so a caller that sees OK can
                // read AccessToken, Email and Expires. Setting DialogResult also closes the modal
                // dialog.
                DialogResult = DialogResult.OK;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is WebException || ex is InvalidDataException || ex is KeyNotFoundException || ex is FormatException || ex is InvalidCastException)
            { if (!cancel.IsCancellationRequested) status.Text = "The website did not accept the sign-in. Close this window and sign in again."; }
            catch (Exception ex) when (ex is InvalidOperationException || ex is TimeoutException) { status.Text = ex.Message; }
        }

        private async Task Exchange(string code, string verifier)
        {
            // The registration ties the upload to the dialog's token and is disposed with the
            // block, so a later cancel does not reach a disposed client.
            using (var client = new WebClient())
            using (cancel.Token.Register(client.CancelAsync))
            {
                var reply = await client.UploadValuesTaskAsync(new Uri(site, "auth/token"), new NameValueCollection { { "code", code }, { "verifier", verifier } });
                var values = Protocol.Decode<Dictionary<string, object>>(reply);
                // A missing key throws KeyNotFoundException and a non-string value throws
                // InvalidCastException; SignIn reports both as a rejected sign-in.
                string token = (string)values["AccessToken"];
                if (string.IsNullOrEmpty(token)) throw new InvalidDataException("Missing access token.");
                AccessToken = token;
                Email = (string)values["Email"];
                // ExpiresIn counts seconds from the moment the reply arrived, so 3600 means one
                // hour after receipt in UTC. The invariant culture reads a string such as "3600.5"
                // the same way under every regional setting.
                Expires = DateTimeOffset.UtcNow.AddSeconds(Convert.ToDouble(values["ExpiresIn"], System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }
}
