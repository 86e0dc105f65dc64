// Stand-in for the PenSync pens and their receiver's driver, which this machine does not have.
using System;

namespace Stubs
{
    public static class PenSyncDriver
    {
        /// <summary>
        /// The hardware side sets whether a receiver is attached.
        /// </summary>
        public static bool ReceiverPresent;

        static IntPtr window;
        static int message;

        public static bool Open(IntPtr hwnd, int msg)
        {
            if (!ReceiverPresent)
            {
                return false;
            } // if
            window = hwnd;
            message = msg;
            return true;
        } // Open //

        public static void Close()
        {
            window = IntPtr.Zero;
        } // Close //

        /// <summary>
        /// The hardware side: one pen report, sent as the driver packs it: wParam holds the pen
        /// id, type and force in its low, second and upper two bytes; lParam holds x low and y high.
        /// </summary>
        public static void Report(uint penId, int type, int x, int y, int force)
        {
            User32.SendMessage(window, message, new IntPtr((int)(penId | (uint)type << 8 | (uint)force << 16)), new IntPtr(x | y << 16));
        } // Report //
    } // PenSyncDriver //
}
