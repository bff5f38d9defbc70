using System;
using System.Drawing;
using System.Windows.Forms;

namespace CopyCourier
{
    // The courier's only window. It is topmost, click-through, kept off the taskbar and never
    // activated: WS_EX_NOACTIVATE|TOOLWINDOW|TRANSPARENT, MA_NOACTIVATE on mouse activation,
    // and SWP_NOACTIVATE when it is shown or raised. It is drawn through a per-pixel alpha
    // layered surface.
    internal sealed class Overlay : Form
    {
        private const int WM_ENDSESSION = 0x0016;

        public event Action<RawKey> Key;
        public event Action ClipboardChanged;
        public event Action SessionEnding;
        public event Action WentIdle;
        public event Action FrameDone;
        public event Action<double> Ticked;

        private readonly Courier courier;
        private readonly Func<double> clock;
        private readonly LayeredSurface surface = new LayeredSurface();
        private readonly Timer timer = new Timer();
        private readonly Scene scene = new Scene(new ArtCache());
        private readonly Renderer renderer = new Renderer();
        private Size drawn = Size.Empty;
        private bool shown;
        private bool fineTimer;
        private bool wasParking;
        private bool raisePending;
        private long lastKey;
        private int lastDelivery;
        private int lastSkits;

        // Observability counters.
        public Size PeakSize { get; private set; }
        public int Frames { get; private set; }
        public int Renders { get; private set; }
        public int PresentFailures { get; private set; }
        public int Raises { get; private set; }
        public bool OnScreen { get { return shown; } }
        public int Interval { get { return timer.Enabled ? timer.Interval : 0; } }
        // Suppresses drawing and keeps a busy scene from holding the live cadence.
        public bool Quiet;

        public Overlay(Courier courier, Func<double> clock)
        {
            this.courier = courier;
            this.clock = clock;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // A 1x1 off-screen placeholder. Present supplies the real position and size.
            Bounds = new Rectangle(-32000, -32000, 1, 1);
            Text = "CopyCourier.Overlay";
            timer.Interval = (int)TimerMode.Fast;
            timer.Tick += delegate { Tick(); };
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle = Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW |
                             Native.WS_EX_TOPMOST | Native.WS_EX_TRANSPARENT |
                             Native.WS_EX_LAYERED;
                return cp;
            }
        }
        protected override bool ShowWithoutActivation { get { return true; } }

        // Creates the window handle without showing the window.
        public void Init()
        {
            if (!IsHandleCreated) CreateHandle();
        }

        protected override void WndProc(ref Message m)
        {
            // Returning before base processing keeps a click from activating the window.
            if (m.Msg == Native.WM_MOUSEACTIVATE) { m.Result = (IntPtr)Native.MA_NOACTIVATE; return; }
            try
            {
                if (m.Msg == Native.WM_INPUT)
                {
                    RawKey key;
                    if (RawKeyboard.Read(m.LParam, out key) && Key != null) Key(key);
                }
                else if (m.Msg == Native.WM_CLIPBOARDUPDATE)
                {
                    if (ClipboardChanged != null) ClipboardChanged();
                }
                else if (m.Msg == WM_ENDSESSION && m.WParam != IntPtr.Zero &&
                         SessionEnding != null)
                    // Handled synchronously, before the default processing lets the session end.
                    SessionEnding();
            }
            catch (Exception err) { Program.Log(err); }
            // The default processing always runs, even after a handler throws.
            base.WndProc(ref m);
        }

        public void Kick()
        {
            double now = clock();
            // The peak is reset only when fully idle, so it covers one active stretch.
            if (!timer.Enabled && !shown) PeakSize = Size.Empty;
            Schedule(now);
            // Scheduling first starts the timer for the current mode, and the render then shows
            // the change without waiting for a tick.
            Render(now);
        }

        // 15 ms exactly while anything is in the air, the ladder's idle step, or off.
        private void Tick()
        {
            double now = clock();
            Frames++;
            try
            {
                if (Ticked != null) Ticked(now);
                Schedule(now);
                Render(now);
            }
            catch (Exception err) { Program.Log(err); }
            // Delivered live so an injected clock can be advanced per frame without sleeping.
            if (FrameDone != null) FrameDone();
        }

        private void Schedule(double now)
        {
            int mode = (int)courier.Mode(now);
            // A busy scene keeps the live cadence unless the overlay is quiet.
            if (scene.Busy && !Quiet) mode = (int)TimerMode.Fast;
            // Mode is the timer interval in milliseconds, and 0 means nothing to animate. Stop
            // runs only if something is still running or visible, so repeated idle kicks do not
            // release the surface or raise WentIdle again.
            if (mode == 0) { if (timer.Enabled || shown) Stop(); return; }
            // timeBeginPeriod and timeEndPeriod must pair up. fineTimer records that one call is
            // outstanding, so the 1 ms resolution is requested only while the 15 ms cadence runs.
            if (mode == (int)TimerMode.Fast && !fineTimer) { Native.timeBeginPeriod(1); fineTimer = true; }
            if (mode != (int)TimerMode.Fast && fineTimer) { Native.timeEndPeriod(1); fineTimer = false; }
            // Assigned only when the interval actually changes.
            if (timer.Interval != mode) timer.Interval = mode;
            if (!timer.Enabled) timer.Start();
        }

        private void Render(double now)
        {
            scene.Update(courier, now, !Quiet && !courier.Hidden(now));
            NoteRaise();
            if (!scene.HasContent) { HideNow(); return; }
            RectangleF b = scene.Bounds();
            // Bounds are rounded outward and padded by 2 px on each side, e.g. a left of 10.4
            // becomes 8 and a right of 20.6 becomes 23.
            Rectangle rect = Rectangle.FromLTRB(
                (int)Math.Floor(b.Left) - 2, (int)Math.Floor(b.Top) - 2,
                (int)Math.Ceiling(b.Right) + 2, (int)Math.Ceiling(b.Bottom) + 2);
            // The virtual screen can start at negative coordinates on multi-monitor setups, so the
            // clipped rect may have a negative location.
            rect = Rectangle.Intersect(rect, SystemInformation.VirtualScreen);
            if (rect.Width <= 0 || rect.Height <= 0) { HideNow(); return; }
            // The key combines scene state and placement. An equal key while shown skips drawing
            // and presenting.
            long key = scene.Key() * 31L + rect.GetHashCode();
            if (shown && key == lastKey) return;               // identical frame: keep the DIB
            bool idle = courier.Deliveries.Count == 0 && courier.Effects.Count == 0 &&
                        courier.Skits.Count == 0 && scene.World.Empty;
            if (SurfaceRules.ShouldShrink(surface.Capacity, rect.Size, idle))
            {
                surface.Release();
                drawn = Size.Empty;
            }
            surface.Ensure(rect.Size);
            // The surface can hold pixels from a larger earlier frame. Clearing the union of the
            // old and new sizes wipes them, e.g. drawn 200x100 and now 150x120 clears 200x120.
            surface.Clear(new Size(Math.Max(drawn.Width, rect.Width), Math.Max(drawn.Height, rect.Height)));
            drawn = rect.Size;
            // The scene draws in screen coordinates. Shifting by the rect origin places the rect's
            // top-left at surface pixel 0,0.
            scene.Draw(surface.Graphics, renderer, -rect.X, -rect.Y);
            if (!surface.Present(this.Handle, rect.Location, rect.Size)) PresentFailures++;
            Renders++;
            lastKey = key;
            if (!shown)
            {
                // SWP_SHOWWINDOW here already places the window topmost, so a pending raise is
                // dropped rather than repeated.
                Native.SetWindowPos(this.Handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
                                    Native.SWP_NOACTIVATE | Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_SHOWWINDOW);
                shown = true;
                raisePending = false;
            }
            else if (raisePending)
            {
                Native.SetWindowPos(this.Handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
                                    Native.SWP_NOACTIVATE | Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOOWNERZORDER);
                raisePending = false;
                Raises++;
            }
            PeakSize = new Size(Math.Max(PeakSize.Width, rect.Width), Math.Max(PeakSize.Height, rect.Height));
        }

        private void NoteRaise()
        {
            bool parking = courier.Carry != null && courier.Carry.State == CarryState.Parking;
            int newMax = 0;
            foreach (Delivery d in courier.Deliveries) newMax = Math.Max(newMax, d.Id);
            if (ZOrder.RaiseDue(wasParking, parking, lastDelivery, newMax)) raisePending = true;
            // A newly started skit also asks for a raise.
            if (courier.SkitsStarted != lastSkits) raisePending = true;
            lastSkits = courier.SkitsStarted;
            wasParking = parking;
            // This only grows, so removing a delivery never re-arms a raise for an id already
            // seen.
            lastDelivery = Math.Max(lastDelivery, newMax);
        }

        // Hides the window once nothing is left to draw or the picture lies off the desktop.
        private void HideNow()
        {
            // Zeroing the key forces a full draw when the window is next shown.
            lastKey = 0;
            if (!shown) return;
            Native.ShowWindow(this.Handle, Native.SW_HIDE);
            shown = false;
        }

        private void Stop()
        {
            timer.Stop();
            if (fineTimer) { Native.timeEndPeriod(1); fineTimer = false; }
            HideNow();
            surface.Release();
            scene.Art.DropNumbered();
            scene.Art.TrimScales();
            scene.Art.FlushRetired();
            drawn = Size.Empty;
            if (WentIdle != null) WentIdle();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
                // Keeps the resolution request balanced if the form is disposed mid-animation.
                if (fineTimer) { Native.timeEndPeriod(1); fineTimer = false; }
                surface.Dispose();
                renderer.Dispose();
                scene.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
