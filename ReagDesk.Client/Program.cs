using System;
using System.IO;
using System.Windows.Forms;
using ReagDesk.Core;

namespace ReagDesk.Client
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Created before the error handler is registered so that a UI failure can still be
            // logged.
            var log = new JsonLog(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ReagDesk", "client.jsonl"));
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Fail closed: any unexpected UI error ends every remote handle before the process exits.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) =>
            {
                foreach (Form form in Application.OpenForms)
                {
                    // Remote access ends before the log write and the blocking message box, so
                    // nothing is shared while the user reads the dialog.
                    (form as MainForm)?.EndRemoteAccess();
                }
                // Only the exception type name is logged, not its message.
                log.Write("ERROR", "ui_failure", "client", e.Exception.GetType().Name);
                MessageBox.Show("ReagDesk encountered an error and will close to end remote access. Please restart the application.", "ReagDesk", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
            };
            using (var main = new MainForm(log))
            {
                // Test-only startup hook: saves a picture of the window once it is shown, then closes it.
                if (args.Length == 2 && args[0] == "--screenshot")
                {
                    // Queued so the picture is taken after the Shown handlers have returned.
                    main.Shown += (s, e) => main.BeginInvoke(new Action(() =>
                    {
                        using (var image = new System.Drawing.Bitmap(main.Width, main.Height))
                        {
                            main.DrawToBitmap(image, new System.Drawing.Rectangle(System.Drawing.Point.Empty, main.Size));
                            image.Save(Path.GetFullPath(args[1]), System.Drawing.Imaging.ImageFormat.Png);
                        }
                        main.Close();
                    }));
                }
                Application.Run(main);
            }
        }
    }
}
