/*
 * Gives the rest of the program the clipboard without ever reading its data: whether it changed,
 * which format ids it holds, how many, and which process owns it. Format ids are registered by
 * name once into a KnownFormats value and then compared by number. A snapshot takes the clipboard
 * open only long enough to read the sequence, format list, count and owner as one consistent
 * picture, then releases it. Ids can be turned into readable names for display. Thin wrappers for
 * capture exclusion and the tray icon's position live here too.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CopyCourier
{
    // The clipboard as CopyCourier sees it: change notifications, the sequence number, the format
    // ids and the owner, never the contents. Also capture hiding and the tray icon's rectangle.
    internal static class NativeClip
    {
        /// <summary>
        /// Display-affinity values for SetWindowDisplayAffinity.
        /// </summary>
        const uint WDA_NONE = 0x00, WDA_EXCLUDEFROMCAPTURE = 0x11;

        [StructLayout(LayoutKind.Sequential)]
        struct NOTIFYICONIDENTIFIER
        {
            public int cbSize;
            public IntPtr hWnd;
            public uint uID;
            public Guid guidItem;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern uint RegisterClipboardFormatW(string format);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern int GetClipboardFormatNameW(uint format, StringBuilder name, int maxCount);
        [DllImport("user32.dll", ExactSpelling = true)]
        static extern bool AddClipboardFormatListener(IntPtr hwnd);
        [DllImport("user32.dll", ExactSpelling = true)]
        static extern bool RemoveClipboardFormatListener(IntPtr hwnd);
        [DllImport("user32.dll", ExactSpelling = true)]
        static extern uint GetClipboardSequenceNumber();
        [DllImport("user32.dll", ExactSpelling = true)]
        static extern int CountClipboardFormats();
        [DllImport("user32.dll", ExactSpelling = true)]
        static extern bool OpenClipboard(IntPtr hWndNewOwner);
        [DllImport("user32.dll", ExactSpelling = true)]
        static extern bool CloseClipboard();
        [DllImport("user32.dll", ExactSpelling = true)]
        static extern uint EnumClipboardFormats(uint format);
        [DllImport("user32.dll", ExactSpelling = true)]
        static extern IntPtr GetClipboardOwner();
        [DllImport("user32.dll", ExactSpelling = true)]
        static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);
        [DllImport("user32.dll", ExactSpelling = true)]
        static extern bool GetWindowDisplayAffinity(IntPtr hWnd, out uint affinity);
        [DllImport("shell32.dll", ExactSpelling = true)]
        static extern int Shell_NotifyIconGetRect(ref NOTIFYICONIDENTIFIER identifier, out Native.RECT iconLocation);

        public static KnownFormats Known()
        {
            // RegisterClipboardFormatW returns the same id for the same name within a session,
            // registering the name if it is new, so these ids match the ones other programs put on
            // the clipboard.
            return new KnownFormats
            {
                Html = RegisterClipboardFormatW("HTML Format"),
                Rtf = RegisterClipboardFormatW("Rich Text Format"),
                Png = RegisterClipboardFormatW("PNG"),
                ExcludeFromMonitor = RegisterClipboardFormatW("ExcludeClipboardContentFromMonitorProcessing"),
                ViewerIgnore = RegisterClipboardFormatW("Clipboard Viewer Ignore"),
            };
        }

        public static bool Listen(IntPtr hwnd, bool on)
        {
            return on ? AddClipboardFormatListener(hwnd) : RemoveClipboardFormatListener(hwnd);
        }

        public static uint Sequence() { return GetClipboardSequenceNumber(); }
        public static int Count() { return CountClipboardFormats(); }

        // Formats stays null when another program holds the clipboard throughout the retries;
        // Count is still known then. The known ids are not needed to list the formats.
        public static ClipSnapshot Snapshot(KnownFormats known)
        {
            ClipSnapshot s = new ClipSnapshot();
            bool open = false;
            // Up to five attempts with a 10 ms sleep after each failure, about 50 ms at worst;
            // open is assigned in the condition, so it holds the result of the last attempt.
            for (int i = 0; i < 5 && !(open = OpenClipboard(IntPtr.Zero)); i++) Thread.Sleep(10);
            try
            {
                // While it is open the clipboard cannot change, so the sequence matches the ids.
                s.Seq = GetClipboardSequenceNumber();
                if (open)
                {
                    List<uint> ids = new List<uint>();
                    // Enumeration starts from 0 and each call takes the previous id; a result of 0
                    // ends the list.
                    for (uint f = EnumClipboardFormats(0); f != 0; f = EnumClipboardFormats(f)) ids.Add(f);
                    s.Formats = ids.ToArray();
                }
                // The count and owner are read even when the clipboard could not be opened; these
                // calls do not need it open.
                s.Count = CountClipboardFormats();
                IntPtr owner = GetClipboardOwner();
                // A clipboard with no owner window gives pid 0 instead of a lookup on a null
                // handle.
                s.OwnerPid = owner == IntPtr.Zero ? 0 : Native.ProcessOf(owner);
            }
            finally { if (open) CloseClipboard(); }
            return s;
        }

        public static string FormatName(uint id)
        {
            // Ids from 0xC000 up are registered formats that carry names; below that, or if the
            // name lookup returns nothing, the id falls back to StandardName.
            if (id >= 0xC000)
            {
                StringBuilder sb = new StringBuilder(256);
                if (GetClipboardFormatNameW(id, sb, sb.Capacity) > 0) return sb.ToString();
            }
            return StandardName(id);
        }

        /// <summary>
        /// The position in this array is the format id minus 1, so the order must stay as it is.
        /// </summary>
        static readonly string[] Standard =
        {
            "CF_TEXT", "CF_BITMAP", "CF_METAFILEPICT", "CF_SYLK", "CF_DIF", "CF_TIFF", "CF_OEMTEXT", "CF_DIB", "CF_PALETTE",
            "CF_PENDATA", "CF_RIFF", "CF_WAVE", "CF_UNICODETEXT", "CF_ENHMETAFILE", "CF_HDROP", "CF_LOCALE", "CF_DIBV5",
        };

        // The predefined formats by their CF_ names (1 to 17); any other id as its number.
        internal static string StandardName(uint id)
        {
            // For example 13 gives Standard[12], "CF_UNICODETEXT", while 0 and 18 give "#0" and
            // "#18".
            return id >= 1 && id <= Standard.Length ? Standard[id - 1] : "#" + id;
        }

        // WDA_EXCLUDEFROMCAPTURE leaves the window out of screen captures and recordings.
        public static void HideFromCapture(IntPtr hwnd, bool on)
        {
            SetWindowDisplayAffinity(hwnd, on ? WDA_EXCLUDEFROMCAPTURE : WDA_NONE);
        }

        public static bool HiddenFromCapture(IntPtr hwnd)
        {
            uint a;
            // Any affinity other than WDA_NONE counts as hidden; a failed call reads as not
            // hidden.
            return GetWindowDisplayAffinity(hwnd, out a) && a != WDA_NONE;
        }

        public static Rectangle TrayIconRect(IntPtr hwnd, int id)
        {
            // The icon is identified by its owning window and id; cbSize must hold the struct
            // size.
            NOTIFYICONIDENTIFIER nid = new NOTIFYICONIDENTIFIER { cbSize = Marshal.SizeOf(typeof(NOTIFYICONIDENTIFIER)), hWnd = hwnd, uID = (uint)id };
            Native.RECT r;
            // Shell_NotifyIconGetRect returns an HRESULT, 0 meaning success; any failure gives
            // Rectangle.Empty.
            return Shell_NotifyIconGetRect(ref nid, out r) == 0 ? r.ToRectangle() : Rectangle.Empty;
        }
    }
}
