using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ReagDesk.Core;

namespace ReagDesk.Client
{
    /// <summary>
    /// One screen that can be shared, as it was when the list was built.
    /// </summary>
    public sealed class DisplayTarget
    {
        private readonly bool primary;

        private DisplayTarget(Screen screen, int number)
        {
            primary = screen.Primary;
            DeviceName = screen.DeviceName;
            Bounds = screen.Bounds;
            Label = "Display " + number + " • " + Bounds.Width + " × " + Bounds.Height + (primary ? " (main)" : "");
        }

        public string DeviceName { get; }
        public string Label { get; }
        public Rectangle Bounds { get; }

        public static DisplayTarget[] Available()
        {
            return Screen.AllScreens.Select((screen, index) => new DisplayTarget(screen, index + 1)).ToArray();
        }

        public static DisplayTarget PrimaryDisplay()
        {
            var displays = Available();
            return displays.FirstOrDefault(display => display.primary) ?? displays.First();
        }

        /// <summary>
        /// Capture and input map onto Bounds, so a screen that is gone or has moved ends sharing.
        /// </summary>
        public void ValidateCurrent()
        {
            if (!Screen.AllScreens.Any(screen => screen.DeviceName == DeviceName && screen.Bounds == Bounds))
                throw new DisplayChangedException("The shared screen was disconnected or changed. Choose a screen and start a new session.");
        }

        public DisplayInfo Describe()
        {
            return new DisplayInfo { Label = Label, Width = Bounds.Width, Height = Bounds.Height };
        }
    }

    /// <summary>
    /// Its message is shown to the user as it is.
    /// </summary>
    public sealed class DisplayChangedException : Exception
    {
        public DisplayChangedException(string message) : base(message) { }
    }
}
