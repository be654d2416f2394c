using System;
using System.Runtime.InteropServices;

namespace City.Common.Bms
{
    /// <summary>
    /// Polled during long drawing; returns true when the user has asked to stop.
    /// </summary>
    class UserBreak
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// The Sequential layout and field order mirror the native message record that PeekMessage
        /// fills in; wParam and lParam are pointer-sized, as in a 64-bit process.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MSG
        {
            public IntPtr hwnd;
            public uint message;
            public UIntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public POINT pt;
        }

        [DllImport("User32.dll")]
        public static extern bool PeekMessage
        (
            out MSG msg,
            IntPtr hWnd,
            uint wMsgFilterMin,
            uint wMsgFilterMax,
            PeekMessageFlags flags
        );

        [DllImport("User32.dll")]
        public static extern bool GetMessage
        (
            out MSG msg,
            IntPtr hWnd,
            uint wMsgFilterMin,
            uint wMsgFilterMax
        );

        public enum PeekMessageFlags : int
        {
            PM_NOREMOVE = 0x0000,
            PM_REMOVE = 0x0001,
            PM_NOYIELD = 0x0002
        }

        /// <summary>
        /// Process-wide switch; while false, Check reports no break and never reads the queue.
        /// </summary>
        static bool enable = true;

        public static bool Check()
        {
            if (!enable) return false;

            MSG msg;

            while (true)
            {
                // The flags do not include PM_REMOVE, so a matched message stays queued and the
                // form still receives it; only a key that does not stop the drawing is removed, so
                // that the key behind it is looked at next. IntPtr.Zero looks at every window of
                // the calling thread only.
                if (PeekMessage(out msg, IntPtr.Zero, 519, 519, PeekMessageFlags.PM_NOYIELD))
                    return true;

                if (PeekMessage(out msg, IntPtr.Zero, 513, 513, PeekMessageFlags.PM_NOYIELD))
                    return true;

                if (PeekMessage(out msg, IntPtr.Zero, 522, 522, PeekMessageFlags.PM_NOYIELD))
                    return true;

                if (PeekMessage(out msg, IntPtr.Zero, 517, 517, PeekMessageFlags.PM_NOYIELD))
                    return true;

                if (PeekMessage(out msg, IntPtr.Zero, 0x0100, 0x0100, PeekMessageFlags.PM_NOYIELD))
                {
                    // Only key code 3 or Escape stops the drawing; other keys do not.
                    if ((uint)msg.wParam == 3 || (uint)msg.wParam == (int)System.Windows.Forms.Keys.Escape)
                    {
                        return true;
                    }

                    PeekMessage(out msg, IntPtr.Zero, 0x0100, 0x0100, PeekMessageFlags.PM_REMOVE);
                    continue;
                }

                break;
            }
            return false;
        }

        public static void Enable(bool enable)
        {
            UserBreak.enable = enable;
        }
    }
}
