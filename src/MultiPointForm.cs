/*
 * Defines the input event delegate and its argument type, plus a hidden form whose window
 * procedure passes raw messages to its owning MellaVia while input is enabled. When enabled, every
 * message goes to multipoint processing, WM_PENSYNC messages also go to PenSync decoding, and the
 * cursor is clipped to the form again. A PenSync message that decodes is not passed on to the base
 * window procedure. MellaVia sets MultipointEnabled when it enables or disables input.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


using Lorvator.WizTeach.MultiPoint;
using Lorvator.WizTeach.Logging;

namespace Lorvator.WizTeach.MultiInput
{
    #region Delegates

    public delegate void InputEventHandler (object sender, InputEventArgs e);

    #endregion  //  Delegates


    #region InputEventArgs

    public class InputEventArgs : EventArgs {
        //  Public properties
        public InputEventType EventType { get; set; }
        /// <summary>
        /// MellaVia assigns this number per device from one counter shared by all device types, not
        /// from the raw device id.
        /// </summary>
        public uint PenNumber { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    } // InputEventArgs //

    #endregion  //  InputEventArgs


    #region MultiPointForm

    public class MultiPointForm : Form
    {
        #region Constants

        public const int WM_USER = 0x0400;
        /// <summary>
        /// MellaVia passes this number to PenSync when enabling it, and WndProc sends messages with
        /// it to the PenSync decoder.
        /// </summary>
        public const int WM_PENSYNC = WM_USER + 100;

        #endregion //  Constants

        #region Private Members

        MellaVia mellaVia;
        bool multipointEnabled = false;
        private System.ComponentModel.IContainer components;

        #endregion //  Private Members

        #region Public Properties

        public bool MultipointEnabled {
            get { return multipointEnabled; }
            set { multipointEnabled = value; }
        }

        #endregion //  Public Properties

        #region Constructors

        /// <summary>
        /// Private; the public constructor is the one that supplies the MellaVia that WndProc
        /// forwards messages to.
        /// </summary>
        MultiPointForm() {}

        public MultiPointForm(MellaVia mellaVia) {
            this.mellaVia = mellaVia;
            InitializeComponent();
        }

        #endregion //  Constructors

        #region Protected Member Functions

        protected override void WndProc (ref Message message) {
            bool consumePenSyncDecodedEvent = false;

            if (MultipointEnabled) {
                mellaVia.ProcessMultiPointMessage(ref message);

                if (message.Msg == WM_PENSYNC) {
                    // A true result means the message was decoded, so it skips base.WndProc below.
                    consumePenSyncDecodedEvent = mellaVia.ProcessPenSyncMessage(ref message);
                }

                // The clip is set again on every message so that it follows the form's current
                // bounds.
                System.Windows.Forms.Cursor.Clip = new Rectangle (this.Location, this.Size);
            }

            //  if this doesn't get consumed here, it needs to be passed to base 
            if (!consumePenSyncDecodedEvent) {
                base.WndProc(ref message);
            }
        }

        protected override void  Dispose(bool disposing) {
	        if(disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
	
        #endregion  //  Protected Member Functions

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Text = "MultiPointForm";
        }
    } // MultiPointForm //

    #endregion  //  MultiPointForm
}
