// Stand-in for Windows raw input and SendMessage (user32) and for the mice behind them, which
// Mono on Linux does not have. Messages are delivered at once to the window's WndProc.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Stubs
{
    /// <summary>
    /// One raw mouse packet: the device, its button flags and its relative motion.
    /// </summary>
    public struct RawMouse
    {
        public IntPtr Device;
        public ushort ButtonFlags;
        public int LastX;
        public int LastY;
    } // RawMouse //

    /// <summary>
    /// The operating system's side: attached mice, the one registered window, the packets.
    /// </summary>
    public static class User32
    {
        public const int WM_INPUT_DEVICE_CHANGE = 0x00FE;
        public const int WM_INPUT = 0x00FF;
        public const int GIDC_REMOVAL = 2;

        internal static List<IntPtr> mice = new List<IntPtr>();
        internal static IntPtr registeredWindow;
        static Dictionary<IntPtr, RawMouse> packets = new Dictionary<IntPtr, RawMouse>();
        static int lastPacket;

        public static List<IntPtr> GetRawInputDeviceList()
        {
            return new List<IntPtr>(mice);
        } // GetRawInputDeviceList //

        /// <summary>
        /// IntPtr.Zero removes the registration, as RIDEV_REMOVE does.
        /// </summary>
        public static void RegisterRawInputDevices(IntPtr window)
        {
            registeredWindow = window;
        } // RegisterRawInputDevices //

        public static RawMouse GetRawInputData(IntPtr rawInput)
        {
            return packets[rawInput];
        } // GetRawInputData //

        /// <summary>
        /// A window that does not exist, or no longer does, gets nothing.
        /// </summary>
        public static void SendMessage(IntPtr window, int msg, IntPtr wParam, IntPtr lParam)
        {
            Control control = Control.FromHandle(window);
            if (control != null)
            {
                Message message = Message.Create(window, msg, wParam, lParam);
                control.WindowTarget.OnMessage(ref message);
            } // if
        } // SendMessage //

        internal static void SendInput(RawMouse packet)
        {
            IntPtr rawInput = new IntPtr(++lastPacket);
            packets.Add(rawInput, packet);
            SendMessage(registeredWindow, WM_INPUT, IntPtr.Zero, rawInput);
            packets.Remove(rawInput);
        } // SendInput //
    } // User32 //

    /// <summary>
    /// The hardware side: mice that are plugged, moved, pressed, released and unplugged.
    /// </summary>
    public static class Mice
    {
        public static void Plug(IntPtr mouse)
        {
            User32.mice.Add(mouse);
        } // Plug //

        public static void Unplug(IntPtr mouse)
        {
            User32.mice.Remove(mouse);
            User32.SendMessage(User32.registeredWindow, User32.WM_INPUT_DEVICE_CHANGE, new IntPtr(User32.GIDC_REMOVAL), mouse);
        } // Unplug //

        public static void Move(IntPtr mouse, int dx, int dy)
        {
            Send(mouse, 0, dx, dy);
        } // Move //

        public static void Press(IntPtr mouse)
        {
            Send(mouse, 1, 0, 0);
        } // Press //

        public static void Release(IntPtr mouse)
        {
            Send(mouse, 2, 0, 0);
        } // Release //

        static void Send(IntPtr mouse, ushort buttonFlags, int dx, int dy)
        {
            RawMouse packet = new RawMouse();
            packet.Device = mouse;
            packet.ButtonFlags = buttonFlags;
            packet.LastX = dx;
            packet.LastY = dy;
            User32.SendInput(packet);
        } // Send //
    } // Mice //
}
