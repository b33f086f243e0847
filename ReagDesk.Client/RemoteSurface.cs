/*
 * Draws the latest remote screen bitmap letterboxed inside the control and turns local mouse and
 * keyboard events into RemoteInput values raised through the Input event. Mouse positions go
 * through the same Fit rectangle used for painting and are scaled to 0..65535, so the coordinates
 * sent do not depend on the window size. Sending needs ControlAllowed and a frame. A press inside
 * the picture starts a drag with mouse capture, so moves and releases outside it still arrive.
 * LocalKey sees each key first, and focus loss, capture loss or a call to Release raise a Release
 * input.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ReagDesk.Core;

namespace ReagDesk.Client
{
    public sealed class RemoteSurface : Control
    {
        /// <summary>
        /// Owned by the control: SetFrame disposes the bitmap it replaces and Dispose disposes the
        /// one still held.
        /// </summary>
        private Bitmap? frame;
        /// <summary>
        /// Stopwatch timestamp of the last forwarded move, used by OnMouseMove to throttle moves.
        /// </summary>
        private long lastMove;
        /// <summary>
        /// True from a press inside the picture until all buttons are up; while set, points outside
        /// the picture are still sent, clamped to its edge.
        /// </summary>
        private bool dragging;
        /// <summary>
        /// Key whose press LocalKey handled, so its matching key-up is swallowed instead of being
        /// sent.
        /// </summary>
        private Keys consumedKey = Keys.None;
        public event Action<RemoteInput>? Input;
        public bool ControlAllowed { get; set; }
        /// <summary>
        /// Receives the full KeyData, modifiers included; returning true keeps the key local.
        /// </summary>
        public Func<Keys, bool>? LocalKey { get; set; }

        public RemoteSurface()
        {
            // Selectable lets the control take focus so key events reach it, and double buffering
            // avoids flicker when each new frame repaints the whole control.
            SetStyle(
                ControlStyles.UserPaint
                | ControlStyles.Selectable
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer,
                true);
            BackColor = Color.FromArgb(17, 24, 39);
            TabStop = true;
        }

        public void SetFrame(Bitmap? bitmap)
        {
            // The field is swapped before the old bitmap is disposed, so OnPaint never finds a
            // disposed bitmap in it.
            var previous = frame;
            frame = bitmap;
            previous?.Dispose();
            Invalidate();
        }

        /// <summary>
        /// Largest rectangle with the source's aspect ratio that fits in target, centered. Example:
        /// 1600×900 into 800×600 gives scale min(0.5, 0.667) = 0.5, size 800×450 and offset (0,
        /// 75).
        /// </summary>
        public static Rectangle Fit(Size source, Size target)
        {
            // Any non-positive size gives Rectangle.Empty; it contains no point, so PointInput
            // then sends nothing unless a drag is active.
            if (source.Width <= 0 || source.Height <= 0 || target.Width <= 0 || target.Height <= 0)
            {
                return Rectangle.Empty;
            }

            var scale = Math.Min((double)target.Width / source.Width, (double)target.Height / source.Height);
            // The minimum of 1 stops a very thin target from producing a zero-width or zero-height
            // picture.
            var width = Math.Max(1, (int)(source.Width * scale));
            var height = Math.Max(1, (int)(source.Height * scale));
            return new Rectangle((target.Width - width) / 2, (target.Height - height) / 2, width, height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (frame == null)
            {
                TextRenderer.DrawText(
                    e.Graphics,
                    "Waiting for the client's screen…",
                    Font,
                    ClientRectangle,
                    Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }

            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
            e.Graphics.DrawImage(frame, Fit(frame.Size, ClientSize));
            // The border shows that keys typed now go to the remote side.
            if (Focused && ControlAllowed)
            {
                ControlPaint.DrawBorder(
                    e.Graphics,
                    ClientRectangle,
                    Color.FromArgb(56, 189, 248),
                    ButtonBorderStyle.Solid);
            }
        }

        /// <summary>
        /// Returns false without raising Input when control is off, there is no frame, or the
        /// pointer is outside the picture outside a drag; OnMouseDown starts a drag only on true.
        /// </summary>
        private bool PointInput(MouseEventArgs e, RemoteInput input)
        {
            if (!ControlAllowed || frame == null)
            {
                return false;
            }

            var content = Fit(frame.Size, ClientSize);
            if (!dragging && !content.Contains(e.Location))
            {
                return false;
            }

            // The offset is clamped to 0..width-1 and scaled so the left edge maps to 0 and the
            // right edge to 65535. Example: width 800, mouse 400 px in gives 400 × 65535 / 799 ≈
            // 32808.8, rounded to 32809.
            input.X = (int)Math.Round(Math.Max(0, Math.Min(content.Width - 1, e.X - content.X)) * 65535.0 / Math.Max(1, content.Width - 1));
            input.Y = (int)Math.Round(Math.Max(0, Math.Min(content.Height - 1, e.Y - content.Y)) * 65535.0 / Math.Max(1, content.Height - 1));
            Input?.Invoke(input);
            return true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var now = System.Diagnostics.Stopwatch.GetTimestamp();
            // Moves less than 1/40 s after the last forwarded one are dropped, so at most about 40
            // moves a second are sent.
            if (now - lastMove < System.Diagnostics.Stopwatch.Frequency / 40)
            {
                return;
            }

            lastMove = now;
            PointInput(e, new RemoteInput { Kind = InputKind.MouseMove });
        }

        /// <summary>
        /// Left, right and middle map to 1, 2 and 3; any other button gives 0 and is not sent.
        /// </summary>
        private static int Button(MouseButtons button) => button == MouseButtons.Left ? 1 : button == MouseButtons.Right ? 2 : button == MouseButtons.Middle ? 3 : 0;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // A click takes focus so later key events reach this control.
            Focus();
            var button = Button(e.Button);
            if (button > 0)
            {
                if (PointInput(e, new RemoteInput { Kind = InputKind.MouseDown, Button = button }))
                {
                    dragging = true;
                    // Capture keeps mouse events coming after the pointer leaves the control.
                    Capture = true;
                }
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            var button = Button(e.Button);
            if (button > 0)
            {
                PointInput(e, new RemoteInput { Kind = InputKind.MouseUp, Button = button });
            }

            // MouseButtons is the current state of all buttons, so releasing one of two held
            // buttons keeps the drag going.
            if (MouseButtons == MouseButtons.None)
            {
                dragging = false;
                Capture = false;
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // The wheel delta is clamped to ±1200, ten standard 120-unit notches.
            PointInput(e, new RemoteInput { Kind = InputKind.MouseWheel, Delta = Math.Max(-1200, Math.Min(1200, e.Delta)) });
        }

        /// <summary>
        /// Treating every key as an input key keeps Tab, arrows and similar keys from moving focus,
        /// so they reach OnKeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) => true;

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (LocalKey?.Invoke(e.KeyData) == true)
            {
                consumedKey = e.KeyCode;
                e.SuppressKeyPress = true;
                return;
            }

            // Ctrl+Alt+Esc moves focus to the next control and raises Release. It is the way out
            // of a surface that otherwise takes every key.
            if (e.Control && e.Alt && e.KeyCode == Keys.Escape)
            {
                Parent?.SelectNextControl(this, true, true, true, true);
                Release();
                e.SuppressKeyPress = true;
                return;
            }

            // Key codes below Back (the mouse-button codes and Cancel) are never forwarded.
            if (ControlAllowed && e.KeyCode >= Keys.Back && e.KeyCode <= Keys.OemClear)
            {
                Input?.Invoke(new RemoteInput { Kind = InputKind.KeyDown, Key = (int)e.KeyCode });
            }

            // The key is marked handled and its KeyPress suppressed even when nothing is sent, so
            // no local control receives it.
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            // F11 key-ups are always swallowed, matching the fullscreen shortcut, whose press need
            // not pass through OnKeyDown and so may never set consumedKey.
            if (e.KeyCode == consumedKey || e.KeyCode == Keys.F11)
            {
                consumedKey = Keys.None;
                e.Handled = true;
                return;
            }

            if (ControlAllowed && e.KeyCode >= Keys.Back && e.KeyCode <= Keys.OemClear)
            {
                Input?.Invoke(new RemoteInput { Kind = InputKind.KeyUp, Key = (int)e.KeyCode });
            }

            e.Handled = true;
        }

        protected override void OnLostFocus(EventArgs e)
        {
            // Raises Release when focus leaves, then repaints to remove the focus border.
            Release();
            base.OnLostFocus(e);
            Invalidate();
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            // OnMouseUp clears dragging before dropping capture, so this branch only runs when
            // capture was lost some other way during a drag.
            if (!Capture && dragging)
            {
                dragging = false;
                Release();
            }

            base.OnMouseCaptureChanged(e);
        }

        public void Release() => Input?.Invoke(new RemoteInput { Kind = InputKind.Release });

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposes the frame this control owns.
                frame?.Dispose();
                frame = null;
            }

            base.Dispose(disposing);
        }
    }
}
