/*
 * Keeps a separate position for each mouse from raw input packets. addmsgfilter registers the
 * form's handle as the target of packets and removal notices, and those messages are handed to
 * ProcessMessage. For a packet, ProcessMessage finds or creates the mouse for the packet's device,
 * applies the relative motion inside the form's bounds and raises mouseMoved. For a removal
 * notice, it drops the device from the table and raises deviceRemoved. The mice dictionary is the
 * only state these methods share.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Stubs;

namespace Lorvator.WizTeach.MultiPoint
{
    /// <summary>
    /// Reads every mouse separately through raw input and keeps each one's own position.
    /// </summary>
    public class MultiPointController
    {
        #region Delegates

        public delegate void DeviceEventHandler(object sender, MouseEventArgs e);

        #endregion  //  Delegates

        #region Local Classes

        /// <summary>
        /// One mouse: its position inside the form, the button flags of its last packet, no z.
        /// </summary>
        public class DeviceMouse
        {
            public IntPtr deviceHandle;
            public ushort state;
            public int x;
            public int y;
            /// <summary>
            /// Never assigned here, so it stays 0.
            /// </summary>
            public int z;
        } // DeviceMouse //

        public class MouseEventArgs : EventArgs
        {
            public DeviceMouse Mouse { get; set; }
        } // MouseEventArgs //

        #endregion  //  Local Classes

        #region Constructors

        public MultiPointController(Form form)
        {
            this.form = form;
        }

        #endregion	//	Constructors

        #region Event Handlers

        public event DeviceEventHandler mouseMoved;
        public event DeviceEventHandler deviceRemoved;

        #endregion  //  Event Handlers

        #region Public Member Functions

        public List<IntPtr> EnumerateDevices()
        {
            // Returns a new list of the attached devices, including mice that have not sent input.
            return User32.GetRawInputDeviceList();
        } // EnumerateDevices //

        /// <summary>
        /// Mice that have sent input and are not removed.
        /// </summary>
        public int NumberOfDetectedDevices()
        {
            return mice.Count;
        } // NumberOfDetectedDevices //

        public void addmsgfilter()
        {
            User32.RegisterRawInputDevices(form.Handle);
        } // addmsgfilter //

        public void removemsgfilter()
        {
            // IntPtr.Zero clears the registration, so later packets and removal notices are no
            // longer sent to this form.
            User32.RegisterRawInputDevices(IntPtr.Zero);
        } // removemsgfilter //

        /// <summary>
        /// A mouse starts at the form's centre and moves by its own motion, kept inside the form.
        /// </summary>
        public void ProcessMessage(Message message)
        {
            if (message.Msg == User32.WM_INPUT)
            {
                RawMouse packet = User32.GetRawInputData(message.LParam);
                DeviceMouse mouse = Find(packet.Device);
                Rectangle bounds = form.Bounds;
                mouse.state = packet.ButtonFlags;
                // Clamped to Left through Right - 1. With bounds 0,0,1920,1080, a mouse at 960
                // moved by -100000 stops at 0, and a following move by +100000 stops at 1919.
                mouse.x = Math.Min(Math.Max(mouse.x + packet.LastX, bounds.Left), bounds.Right - 1);
                mouse.y = Math.Min(Math.Max(mouse.y + packet.LastY, bounds.Top), bounds.Bottom - 1);
                Raise(mouseMoved, mouse);
            }
            else if (message.Msg == User32.WM_INPUT_DEVICE_CHANGE && message.WParam.ToInt32() == User32.GIDC_REMOVAL)
            {
                // Find runs before Remove, so a handle never seen creates a centred entry that is
                // removed at once, and deviceRemoved is still raised with that centre position.
                DeviceMouse mouse = Find(message.LParam);
                mice.Remove(message.LParam);
                Raise(deviceRemoved, mouse);
            } // if
        } // ProcessMessage //

        #endregion  //  Public Member Functions

        #region Private Member Functions

        DeviceMouse Find(IntPtr deviceHandle)
        {
            DeviceMouse mouse;
            if (!mice.TryGetValue(deviceHandle, out mouse))
            {
                Rectangle bounds = form.Bounds;
                mouse = new DeviceMouse();
                mouse.deviceHandle = deviceHandle;
                // New mice start at the centre of form.Bounds, which is 960,540 for a form at 0,0
                // sized 1920 by 1080.
                mouse.x = bounds.X + bounds.Width / 2;
                mouse.y = bounds.Y + bounds.Height / 2;
                mice.Add(deviceHandle, mouse);
            } // if
            return mouse;
        } // Find //

        void Raise(DeviceEventHandler handler, DeviceMouse mouse)
        {
            if (handler != null)
            {
                MouseEventArgs e = new MouseEventArgs();
                e.Mouse = mouse;
                // Each call gets a new args object, but Mouse is the stored DeviceMouse itself,
                // which later packets keep changing.
                handler(this, e);
            } // if
        } // Raise //

        #endregion  //  Private Member Functions

        #region Member Data

        Form form;
        /// <summary>
        /// Keyed by device handle. An entry is made on a device's first packet or removal notice
        /// and dropped on removal, so a replugged mouse with the same handle starts again at the
        /// centre.
        /// </summary>
        Dictionary<IntPtr, DeviceMouse> mice = new Dictionary<IntPtr, DeviceMouse>();

        #endregion //  Member Data
    } // MultiPointController //
}
