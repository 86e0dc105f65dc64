using System;
using System.Windows.Forms;

using Stubs;

namespace Lorvator.WizTeach.MultiPoint
{
    /// <summary>
    /// The TeamBoard board's multi-touch driver; contact reports are raised on the form's thread.
    /// </summary>
    public class TeamBoard
    {
        #region Local Classes

        public class TBTouchEventArgs : EventArgs
        {
            public int Id { get; set; }
            public int State { get; set; }
            public int ContactX { get; set; }
            public int ContactY { get; set; }
            /// <summary>
            /// Raw z as the driver sends it; any scaling against ZCalMin and ZCalMax is left to the
            /// handler.
            /// </summary>
            public int RawZ { get; set; }
        } // TBTouchEventArgs //

        #endregion  //  Local Classes

        #region Constructors

        public TeamBoard(Form form)
        {
            this.form = form;
        }

        #endregion	//	Constructors

        #region Event Handlers

        public event EventHandler<TBTouchEventArgs> TBMove;

        #endregion  //  Event Handlers

        #region Public Properties

        public bool Enabled
        {
            get { return this.enabled; }
        }

        public int ZCalMin
        {
            get { return this.zCalMin; }
        }

        public int ZCalMax
        {
            get { return this.zCalMax; }
        }

        #endregion //  Public Properties

        #region Public Member Functions

        /// <summary>
        /// Returns whether a board answered; only then is the z calibration read.
        /// </summary>
        public bool EnableTBMT()
        {
            enabled = TeamBoardDriver.Open(Contact);
            if (enabled)
            {
                // Read only when the open succeeds, so after a failed open the previous values
                // remain, which are 0 at first.
                zCalMin = TeamBoardDriver.ZCalMin;
                zCalMax = TeamBoardDriver.ZCalMax;
            } // if
            return enabled;
        } // EnableTBMT //

        public void DisableTBMT()
        {
            TeamBoardDriver.Close();
            enabled = false;
        } // DisableTBMT //

        #endregion  //  Public Member Functions

        #region Private Member Functions

        void Contact(int id, int state, int x, int y, int rawZ)
        {
            TBTouchEventArgs e = new TBTouchEventArgs();
            e.Id = id;
            e.State = state;
            e.ContactX = x;
            e.ContactY = y;
            e.RawZ = rawZ;
            // Invoke blocks the reporting thread until the handler returns. TBMove is read inside
            // the delegate, so subscribers are taken as they stand at delivery, not when the
            // report came in.
            form.Invoke(new MethodInvoker(delegate {
                if (TBMove != null)
                {
                    TBMove(this, e);
                } // if
            }));
        } // Contact //

        #endregion  //  Private Member Functions

        #region Member Data

        Form form;
        bool enabled;
        int zCalMin;
        int zCalMax;

        #endregion //  Member Data
    } // TeamBoard //
}
