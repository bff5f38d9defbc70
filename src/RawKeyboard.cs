using System;
using System.Runtime.InteropServices;

namespace CopyCourier
{
    // Keyboard raw input for the overlay: every key arrives as WM_INPUT, also while another
    // program has the focus.
    internal static class RawKeyboard
    {
        const ushort UsagePageGeneric = 1, UsageKeyboard = 6;
        const uint RIDEV_REMOVE = 0x00000001, RIDEV_INPUTSINK = 0x00000100;
        const uint RID_INPUT = 0x10000003;
        const uint RIM_TYPEKEYBOARD = 1;
        const ushort RI_KEY_BREAK = 1, RI_KEY_E0 = 2;

        [StructLayout(LayoutKind.Sequential)]
        struct RAWINPUTDEVICE
        {
            public ushort usUsagePage, usUsage;
            public uint dwFlags;
            public IntPtr hwndTarget;
        }

        // RAWINPUTHEADER followed by RAWKEYBOARD: a keyboard record exactly. A mouse or HID
        // record is larger and does not fit, so reading one fails.
        [StructLayout(LayoutKind.Sequential)]
        struct KeyboardRecord
        {
            public uint dwType, dwSize;
            public IntPtr hDevice, wParam;
            public ushort MakeCode, Flags, Reserved, VKey;
            public uint Message, ExtraInformation;
        }

        [DllImport("user32.dll", ExactSpelling = true)]
        static extern bool RegisterRawInputDevices(ref RAWINPUTDEVICE device, uint count, uint size);
        [DllImport("user32.dll", ExactSpelling = true)]
        static extern uint GetRawInputData(IntPtr hRawInput, uint command, out KeyboardRecord data, ref uint size, uint headerSize);

        public static bool Register(IntPtr hwnd, bool on)
        {
            RAWINPUTDEVICE d = new RAWINPUTDEVICE
            {
                usUsagePage = UsagePageGeneric, usUsage = UsageKeyboard,
                dwFlags = on ? RIDEV_INPUTSINK : RIDEV_REMOVE,
                hwndTarget = on ? hwnd : IntPtr.Zero,   // RIDEV_REMOVE wants no window
            };
            return RegisterRawInputDevices(ref d, 1, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE)));
        }

        public static bool Read(IntPtr lParam, out RawKey key)
        {
            KeyboardRecord r;
            uint size = (uint)Marshal.SizeOf(typeof(KeyboardRecord));
            uint header = (uint)Marshal.OffsetOf(typeof(KeyboardRecord), "MakeCode");
            if (GetRawInputData(lParam, RID_INPUT, out r, ref size, header) == uint.MaxValue) { key = default(RawKey); return false; }
            return Map(r.dwType, r.VKey, r.MakeCode, r.Flags, out key);
        }

        // A keyboard record's fields as a RawKey; false for any other kind of record.
        internal static bool Map(uint type, ushort vkey, ushort makeCode, ushort flags, out RawKey key)
        {
            if (type != RIM_TYPEKEYBOARD) { key = default(RawKey); return false; }
            key = new RawKey { VKey = vkey, MakeCode = makeCode, E0 = (flags & RI_KEY_E0) != 0, Break = (flags & RI_KEY_BREAK) != 0 };
            return true;
        }
    }
}
