using System;
using System.Windows.Forms;

using Stubs;

namespace Lorvator.WizTeach.MultiPoint
{
    public enum PenSyncEventType
    {
        PEN_DOWN,
        PEN_UP,
        PEN_MOVE
    } // PenSyncEventType //

    public class PenSyncEvent
    {
        public uint PenID { get; set; }
        public PenSyncEventType Type { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Force { get; set; }
    } // PenSyncEvent //

    /// <summary>
    /// The PenSync pens' driver, which reports each pen to the form's window as a private message.
    /// </summary>
    public class PenSync
    {
        #region Delegates

        public delegate void PenSyncMouseEventHandler(object sender, PenSyncEvent e);

        #endregion  //  Delegates

        #region Constructors

        public PenSync(Form form)
        {
            this.form = form;
        }

        #endregion	//	Constructors

        #region Event Handlers

        public event PenSyncMouseEventHandler MouseEvent;

        #endregion  //  Event Handlers

        #region Public Properties

        public bool Enabled
        {
            get { return this.enabled; }
        }

        #endregion //  Public Properties

        #region Public Member Functions

        /// <summary>
        /// Returns whether a receiver answered.
        /// </summary>
        public bool Enable(int message)
        {
            this.message = message;
            enabled = PenSyncDriver.Open(form.Handle, message);
            return enabled;
        } // Enable //

        public void Disable()
        {
            PenSyncDriver.Close();
            enabled = false;
        } // Disable //

        /// <summary>
        /// wParam holds the pen id, type and force in its low, second and upper two bytes; lParam
        /// holds x low and y high. Returns true, consumed, for the enabled message only.
        /// </summary>
        public bool DecodeEvent(ref Message message)
        {
            if (message.Msg != this.message)
            {
                return false;
            } // if

            int report = message.WParam.ToInt32();
            int position = message.LParam.ToInt32();
            PenSyncEvent penSyncEvent = new PenSyncEvent();
            penSyncEvent.PenID = (uint)(report & 0xFF);
            penSyncEvent.Type = (PenSyncEventType)((report >> 8) & 0xFF);
            penSyncEvent.Force = (report >> 16) & 0xFFFF;
            penSyncEvent.X = position & 0xFFFF;
            penSyncEvent.Y = (position >> 16) & 0xFFFF;
            if (MouseEvent != null)
            {
                MouseEvent(this, penSyncEvent);
            } // if
            return true;
        } // DecodeEvent //

        #endregion  //  Public Member Functions

        #region Member Data

        Form form;
        bool enabled;
        int message;

        #endregion //  Member Data
    } // PenSync //
}
