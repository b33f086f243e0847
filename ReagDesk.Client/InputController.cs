/*
 * Replays validated remote input events through SendInput on the shared display and tracks each
 * key and mouse button it has pressed. All state sits behind one lock. Apply drops events while
 * control is off, maps mouse positions from the shared picture onto the virtual desktop, and
 * records presses and releases. Turning Enabled off, or receiving any other input kind, sends
 * key-ups and button-ups for everything still held. When SendInput delivers fewer events than it
 * was given, a Win32Exception is raised.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ReagDesk.Core;

namespace ReagDesk.Client
{
    /// <summary>
    /// Replays the technician's input on the shared display through SendInput, and remembers what
    /// it holds down so that Release, Slow or losing control lets go of all of it.
    /// </summary>
    public sealed class InputController
    {
        /// <summary>
        /// MouseVirtualDesk combined with MouseAbsolute makes coordinates span the whole virtual
        /// desktop rather than only the primary monitor.
        /// </summary>
        private const int MouseMove = 0x0001, MouseWheel = 0x0800, MouseVirtualDesk = 0x4000, MouseAbsolute = 0x8000;
        /// <summary>
        /// With KeyUnicode set, SendInput types the UTF-16 unit carried in Scan and the virtual key
        /// stays 0.
        /// </summary>
        private const int KeyUp = 0x0002, KeyUnicode = 0x0004;
        // Down and up flags for buttons 1 (left), 2 (right) and 3 (middle).
        private static readonly int[] ButtonDown = { 0, 0x0002, 0x0008, 0x0020 }, ButtonUp = { 0, 0x0004, 0x0010, 0x0040 };
        private readonly DisplayTarget display;
        /// <summary>
        /// Guards enabled, keys and buttons, so Apply and the Enabled setter never interleave their
        /// presses and releases.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Keys and buttons pressed through this controller and not yet released. A HashSet ignores
        /// repeated key-downs, so a release sends one key-up per key.
        /// </summary>
        private readonly HashSet<int> keys = new HashSet<int>(), buttons = new HashSet<int>();
        private bool enabled;

        public InputController(DisplayTarget display) { this.display = display; }

        public bool Enabled
        {
            get { lock (gate) return enabled; }
            set
            {
                lock (gate)
                {
                    // The release runs inside the same lock, so no Apply can press anything in
                    // between. A Win32Exception from it is swallowed, so the setter always
                    // completes, and the sets are already empty by then.
                    enabled = value;
                    // Nothing may stay pressed once control is taken away.
                    if (!value) try { ReleaseAll(); } catch (Win32Exception) { }
                }
            }
        }

        public void Apply(RemoteInput input)
        {
            // Validation comes before the enabled check, so malformed input throws
            // InvalidDataException even while control is off.
            input.Validate();
            lock (gate)
            {
                // Events that arrive while disabled are dropped, not queued.
                if (!enabled) return;
                switch (input.Kind)
                {
                    case InputKind.MouseMove: Send(Mouse(input, MouseMove, 0)); break;
                    // A button is recorded only after SendInput has accepted its press. Validate
                    // keeps Button within 1 to 3, so index 0 of the flag tables is never reached.
                    case InputKind.MouseDown: Send(Mouse(input, MouseMove | ButtonDown[input.Button], 0)); buttons.Add(input.Button); break;
                    case InputKind.MouseUp: Send(Mouse(input, MouseMove | ButtonUp[input.Button], 0)); buttons.Remove(input.Button); break;
                    // Delta is passed as mouseData unchanged.
                    case InputKind.MouseWheel: Send(Mouse(input, MouseMove | MouseWheel, input.Delta)); break;
                    case InputKind.KeyDown: Send(Key(input.Key, 0, 0)); keys.Add(input.Key); break;
                    case InputKind.KeyUp: Send(Key(input.Key, 0, KeyUp)); keys.Remove(input.Key); break;
                    // Each character gets its own down and up pair, so nothing stays held and the
                    // sets are left alone. For "é" this sends scan 233 with flags 0x0004 and then
                    // 0x0006.
                    case InputKind.Text: Send(input.Text.SelectMany(c => new[] { Key(0, c, KeyUnicode), Key(0, c, KeyUnicode | KeyUp) }).ToArray()); break;
                    // Any other validated kind, such as Release, lets go of everything held.
                    default: ReleaseAll(); break;
                }
            }
        }

        /// <summary>
        /// Builds key-ups for held keys followed by button-ups for held buttons and sends them in
        /// one SendInput call. The sets are cleared before sending, so a refused release is not
        /// retried later. Button-ups carry neither MouseMove nor absolute flags, so they release
        /// where the cursor already is.
        /// </summary>
        private void ReleaseAll()
        {
            var release = keys.Select(key => Key(key, 0, KeyUp))
                .Concat(buttons.Select(button => new Input { Type = 0, Data = new InputUnion { Mouse = new MouseInput { Flags = ButtonUp[button] } } })).ToArray();
            keys.Clear();
            buttons.Clear();
            Send(release);
        }

        /// <summary>
        /// X and Y run 0..65535 across the shared picture; SendInput's absolute coordinates run
        /// 0..65535 across the whole virtual desktop.
        /// </summary>
        private Input Mouse(RemoteInput input, int flags, int data)
        {
            // Bounds are read on every event, so a change to the display's bounds applies from the
            // next event.
            var screen = display.Bounds;
            var desktop = SystemInformation.VirtualScreen;
            // Example: for a display at X=1920 that is 1920 wide, on a desktop running from 0 to
            // 3840, input X=65535 gives x=3839, the display's last column, which maps to 65535
            // below. Input X=0 gives 1920, which maps to about 32776.
            double x = screen.X + input.X * (screen.Width - 1) / 65535.0 - desktop.X;
            double y = screen.Y + input.Y * (screen.Height - 1) / 65535.0 - desktop.Y;
            // Math.Max keeps a desktop one pixel wide or tall from causing a division by zero.
            return new Input
            {
                Type = 0,
                Data = new InputUnion { Mouse = new MouseInput
                {
                    X = (int)Math.Round(x * 65535.0 / Math.Max(1, desktop.Width - 1)),
                    Y = (int)Math.Round(y * 65535.0 / Math.Max(1, desktop.Height - 1)),
                    Data = data,
                    Flags = flags | MouseAbsolute | MouseVirtualDesk
                } }
            };
        }

        /// <summary>
        /// Type 1 marks a keyboard input. For Unicode typing the character goes in Scan and the key
        /// is 0; otherwise Scan stays 0.
        /// </summary>
        private static Input Key(int key, int unicode, int flags)
        {
            return new Input { Type = 1, Data = new InputUnion { Keyboard = new KeyboardInput { Key = (ushort)key, Scan = (ushort)unicode, Flags = flags } } };
        }

        private static void Send(Input[] inputs)
        {
            // A release with nothing held arrives here empty and sends nothing.
            if (inputs.Length == 0) return;
            // Fewer events than given means Windows blocked them, for example behind UAC.
            if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(Input))) != inputs.Length)
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        private static void Send(Input input) { Send(new[] { input }); }

        /// <summary>
        /// Mirrors the Win32 INPUT structure, with Type 0 for mouse and 1 for keyboard. The
        /// explicit union overlays both records at offset 0, and Send passes the size measured from
        /// this layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct Input { public int Type; public InputUnion Data; }
        [StructLayout(LayoutKind.Explicit)] private struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyboardInput Keyboard; }
        [StructLayout(LayoutKind.Sequential)] private struct MouseInput { public int X, Y, Data, Flags, Time; public IntPtr ExtraInfo; }
        [StructLayout(LayoutKind.Sequential)] private struct KeyboardInput { public ushort Key, Scan; public int Flags, Time; public IntPtr ExtraInfo; }
        /// <summary>
        /// SetLastError lets Send read the failure code through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, Input[] inputs, int size);
    }
}
