/*
 * Declares the Windows entry points and marshalled structs the rest of the program calls, and
 * wraps a few of them into small helpers that return managed types. A screen point becomes a
 * monitor handle, its full rectangle, its work area and its scale; a window handle becomes its
 * process, title, class or rectangle. The helpers report failure as 1.0, Rectangle.Empty, null or
 * an empty string instead of throwing. The class keeps no state, so its methods may be called in
 * any order.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace CopyCourier
{
    // The Windows calls the overlay, the layered surface, the caret probe, the sound engine and
    // the icon art make, and the small helpers built on them. Coordinates are physical pixels:
    // the manifest makes the process per-monitor DPI aware.
    internal static class Native
    {
        /// <summary>
        /// Extended styles an overlay can combine: kept above other windows, click-through, kept
        /// off the taskbar, drawn with per-pixel alpha through UpdateLayeredWindow, and never
        /// activated.
        /// </summary>
        public const int WS_EX_TOPMOST = 0x00000008;
        public const int WS_EX_TRANSPARENT = 0x00000020;
        public const int WS_EX_TOOLWINDOW = 0x00000080;
        public const int WS_EX_LAYERED = 0x00080000;
        public const int WS_EX_NOACTIVATE = 0x08000000;

        /// <summary>
        /// Answering WM_MOUSEACTIVATE with MA_NOACTIVATE keeps a click from taking focus;
        /// WM_CLIPBOARDUPDATE is what a window registered through AddClipboardFormatListener
        /// receives.
        /// </summary>
        public const int WM_MOUSEACTIVATE = 0x0021;
        public const int WM_INPUT = 0x00FF;
        public const int WM_CLIPBOARDUPDATE = 0x031D;
        public const int MA_NOACTIVATE = 3;

        /// <summary>
        /// Passed as the insert-after argument of SetWindowPos; it is an IntPtr so the -1 keeps its
        /// meaning at pointer width.
        /// </summary>
        public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        /// <summary>
        /// The SWP flags are ORed together; NOSIZE | NOMOVE | NOACTIVATE, for example, re-asserts
        /// the z-order without moving, resizing or focusing the window.
        /// </summary>
        public const uint SWP_NOSIZE = 0x0001;
        public const uint SWP_NOMOVE = 0x0002;
        public const uint SWP_NOACTIVATE = 0x0010;
        public const uint SWP_SHOWWINDOW = 0x0040;
        public const uint SWP_NOOWNERZORDER = 0x0200;
        public const int SW_HIDE = 0;

        /// <summary>
        /// ULW_ALPHA with AC_SRC_ALPHA makes UpdateLayeredWindow blend using each pixel's own
        /// alpha, which the bitmap must hold premultiplied.
        /// </summary>
        public const uint ULW_ALPHA = 0x00000002;
        public const byte AC_SRC_OVER = 0x00;
        public const byte AC_SRC_ALPHA = 0x01;

        /// <summary>
        /// GWL_STYLE read with GetWindowLong exposes ES_PASSWORD on an edit control; OBJID_CARET
        /// with IID_IAccessible asks AccessibleObjectFromWindow for the caret's accessible object.
        /// </summary>
        public const int GWL_STYLE = -16;
        public const int ES_PASSWORD = 0x0020;
        public const int OBJID_CARET = -8;
        public static readonly Guid IID_IAccessible = new Guid("618736e0-3c3d-11cf-810c-00aa00389b71");

        /// <summary>
        /// With MONITOR_DEFAULTTONEAREST a point outside every screen still maps to the closest
        /// monitor.
        /// </summary>
        const uint MONITOR_DEFAULTTONEAREST = 2;
        const int MDT_EFFECTIVE_DPI = 0;
        const int QUNS_BUSY = 2, QUNS_PRESENTATION_MODE = 4;   // 3 between them: a D3D full-screen program

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        public struct SIZE { public int cx, cy; }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        public struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }

        /// <summary>
        /// biSize must hold the struct size before CreateDIBSection; a negative biHeight gives a
        /// top-down bitmap.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFOHEADER
        {
            public uint biSize;
            public int biWidth, biHeight;
            public ushort biPlanes, biBitCount;
            public uint biCompression, biSizeImage;
            public int biXPelsPerMeter, biYPelsPerMeter;
            public uint biClrUsed, biClrImportant;
        }

        /// <summary>
        /// cbSize must be filled before GetGUIThreadInfo; rcCaret is relative to hwndCaret's client
        /// area, which is why ClientToScreen is declared alongside.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct GUITHREADINFO
        {
            public int cbSize;
            public uint flags;
            public IntPtr hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret;
            public RECT rcCaret;
        }

        // 18 bytes, as Windows packs it.
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public struct WAVEFORMATEX
        {
            public ushort wFormatTag, nChannels;
            public uint nSamplesPerSec, nAvgBytesPerSec;
            public ushort nBlockAlign, wBitsPerSample, cbSize;
        }

        /// <summary>
        /// The header is passed to winmm as an IntPtr, so it and the samples lpData points to must
        /// stay in fixed unmanaged memory from waveOutPrepareHeader until waveOutUnprepareHeader.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WAVEHDR
        {
            public IntPtr lpData;
            public uint dwBufferLength, dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags, dwLoops;
            public IntPtr lpNext, reserved;
        }

        /// <summary>
        /// rcWork is rcMonitor minus the taskbar and docked bars.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor, rcWork;
            public uint dwFlags;
        }

        // ---------------------------------------------------------------- user32
        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern bool GetGUIThreadInfo(uint idThread, ref GUITHREADINFO gui);
        /// <summary>
        /// ExactSpelling stops the runtime adding the W suffix, so the wide entry point is named
        /// through EntryPoint.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW", ExactSpelling = true)]
        public static extern int GetWindowLong(IntPtr hWnd, int index);
        /// <summary>
        /// Together these let a caller learn a window's DPI awareness and change the calling
        /// thread's own awareness.
        /// </summary>
        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern IntPtr GetWindowDpiAwarenessContext(IntPtr hWnd);
        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern int GetAwarenessFromDpiAwarenessContext(IntPtr context);
        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern bool ClientToScreen(IntPtr hWnd, ref POINT point);
        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern bool LogicalToPhysicalPointForPerMonitorDPI(IntPtr hWnd, ref POINT point);
        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern bool GetCursorPos(out POINT point);
        /// <summary>
        /// A negative result (high bit set) means the key is down at the moment of the call.
        /// </summary>
        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern short GetAsyncKeyState(int vKey);
        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern bool ShowWindow(IntPtr hWnd, int cmdShow);
        /// <summary>
        /// pptDst and psize place and size the window; hdcSrc must be a memory DC with the bitmap
        /// selected into it.
        /// </summary>
        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern bool UpdateLayeredWindow(IntPtr hWnd, IntPtr hdcDst, ref POINT pptDst, ref SIZE psize,
            IntPtr hdcSrc, ref POINT pptSrc, uint crKey, ref BLENDFUNCTION pblend, uint flags);
        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern bool DestroyIcon(IntPtr hIcon);
        [DllImport("user32.dll", ExactSpelling = true)]
        static extern IntPtr MonitorFromPoint(POINT pt, uint flags);
        [DllImport("user32.dll", ExactSpelling = true)]
        static extern bool GetMonitorInfoW(IntPtr hMonitor, ref MONITORINFO info);
        [DllImport("user32.dll", ExactSpelling = true)]
        static extern int GetWindowTextLengthW(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern int GetWindowTextW(IntPtr hWnd, StringBuilder text, int maxCount);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern int GetClassNameW(IntPtr hWnd, StringBuilder className, int maxCount);
        [DllImport("user32.dll", ExactSpelling = true)]
        static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        // ---------------------------------------------------------------- gdi32
        [DllImport("gdi32.dll", ExactSpelling = true)]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll", ExactSpelling = true)]
        public static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER bmi, uint usage, out IntPtr bits, IntPtr hSection, uint offset);
        [DllImport("gdi32.dll", ExactSpelling = true)]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        [DllImport("gdi32.dll", ExactSpelling = true)]
        public static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll", ExactSpelling = true)]
        public static extern bool DeleteDC(IntPtr hdc);

        // ---------------------------------------------------------------- winmm
        [DllImport("winmm.dll", ExactSpelling = true)]
        public static extern uint timeBeginPeriod(uint period);
        [DllImport("winmm.dll", ExactSpelling = true)]
        public static extern uint timeEndPeriod(uint period);
        [DllImport("winmm.dll", ExactSpelling = true)]
        public static extern uint waveOutOpen(out IntPtr hwo, uint deviceId, ref WAVEFORMATEX format, IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll", ExactSpelling = true)]
        public static extern uint waveOutPrepareHeader(IntPtr hwo, IntPtr header, uint size);
        [DllImport("winmm.dll", ExactSpelling = true)]
        public static extern uint waveOutWrite(IntPtr hwo, IntPtr header, uint size);
        [DllImport("winmm.dll", ExactSpelling = true)]
        public static extern uint waveOutUnprepareHeader(IntPtr hwo, IntPtr header, uint size);
        [DllImport("winmm.dll", ExactSpelling = true)]
        public static extern uint waveOutReset(IntPtr hwo);
        [DllImport("winmm.dll", ExactSpelling = true)]
        public static extern uint waveOutClose(IntPtr hwo);

        // ---------------------------------------------------------------- shell32, shcore, oleacc
        [DllImport("shell32.dll", ExactSpelling = true)]
        static extern int SHQueryUserNotificationState(out int state);
        [DllImport("shcore.dll", ExactSpelling = true)]
        static extern int GetDpiForMonitor(IntPtr hMonitor, int dpiType, out uint dpiX, out uint dpiY);
        [DllImport("oleacc.dll", ExactSpelling = true)]
        public static extern int AccessibleObjectFromWindow(IntPtr hWnd, int objectId, ref Guid iid,
            [MarshalAs(UnmanagedType.IUnknown)] out object obj);

        // ---------------------------------------------------------------- helpers
        public static PointF Cursor()
        {
            POINT p;
            GetCursorPos(out p);
            // Converted to PointF so callers can do fractional motion maths on it; the values are
            // physical pixels.
            return new PointF(p.X, p.Y);
        }

        public static IntPtr MonitorHandle(Point p)
        {
            return MonitorFromPoint(new POINT { X = p.X, Y = p.Y }, MONITOR_DEFAULTTONEAREST);
        }

        // The effective DPI of the monitor under the point over 96; 1 when it cannot be read.
        public static double ScaleAt(Point p)
        {
            uint dx, dy;
            // GetDpiForMonitor returns an HRESULT, 0 meaning success; only the x DPI is used, so
            // 144 DPI gives 144 / 96 = 1.5.
            return GetDpiForMonitor(MonitorHandle(p), MDT_EFFECTIVE_DPI, out dx, out dy) == 0 ? dx / 96.0 : 1.0;
        }

        /// <summary>
        /// MonitorAt and WorkAreaAt share Info, so both look up the monitor nearest the point.
        /// </summary>
        public static Rectangle MonitorAt(Point p) { return Info(p).rcMonitor.ToRectangle(); }
        public static Rectangle WorkAreaAt(Point p) { return Info(p).rcWork.ToRectangle(); }

        static MONITORINFO Info(Point p)
        {
            // GetMonitorInfoW needs cbSize set to the struct size to accept the call.
            MONITORINFO mi = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
            GetMonitorInfoW(MonitorHandle(p), ref mi);
            return mi;
        }

        /// <summary>
        /// FromLTRB turns edges into a size: Left 10, Top 20, Right 110, Bottom 70 gives a 100 x 50
        /// rectangle at (10, 20).
        /// </summary>
        internal static Rectangle ToRectangle(this RECT r) { return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom); }

        public static int ProcessOf(IntPtr hwnd)
        {
            uint pid;
            // The thread id this call returns is dropped; only the process id is kept.
            GetWindowThreadProcessId(hwnd, out pid);
            return (int)pid;
        }

        // The file name of the process's executable, or null when it has gone or may not be read.
        public static string ExeName(int pid)
        {
            // The using block releases the process handle even when reading MainModule throws.
            try { using (Process p = Process.GetProcessById(pid)) return p.MainModule.ModuleName; }
            catch (Exception) { return null; }
        }

        public static string TitleOf(IntPtr hwnd)
        {
            // One extra slot is left for the terminating NUL: a 5-character title gets a
            // 6-character buffer, and a window with no title yields "".
            StringBuilder sb = new StringBuilder(GetWindowTextLengthW(hwnd) + 1);
            GetWindowTextW(hwnd, sb, sb.Capacity);
            return sb.ToString();
        }

        public static string ClassOf(IntPtr hwnd)
        {
            StringBuilder sb = new StringBuilder(256);
            // Class names longer than the 256-character buffer come back cut to fit.
            GetClassNameW(hwnd, sb, sb.Capacity);
            return sb.ToString();
        }

        public static Rectangle WindowRect(IntPtr hwnd)
        {
            RECT r;
            // Rectangle.Empty on failure lets callers test IsEmpty instead of handling a failed
            // call.
            return GetWindowRect(hwnd, out r) ? r.ToRectangle() : Rectangle.Empty;
        }

        // Busy (a full-screen program), a D3D full-screen program or presentation mode.
        public static bool ScreenBusy()
        {
            int state;
            // The call returns an HRESULT, 0 meaning success; states 2 to 4 inclusive count as
            // busy, so 3 does and 1 or 5 do not.
            return SHQueryUserNotificationState(out state) == 0 && state >= QUNS_BUSY && state <= QUNS_PRESENTATION_MODE;
        }
    }
}
