using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Threading;

using Lorvator.WizTeach.MultiPoint;
using Lorvator.WizTeach.Logging;


namespace Lorvator.WizTeach.MultiInput
{
    #region Local Classes

    //  used internally
    internal sealed class TeamBoardEventData
    {
        #region Private Members

        /// <summary>
        /// Per-stylus TeamBoard state kept between events, keyed by stylus id in teamboardStyluses.
        /// </summary>
        bool zMouseDown = false;
        DateTime mouseDownTime = new DateTime();
        uint tbZMouseUpThreshold = 55;
        /// <summary>
        /// Text of the last event from this stylus; an identical next event is dropped.
        /// </summary>
        string prvFlashMsg = string.Empty;

        #endregion //  Private Members

        #region Public Properties

        public bool ZMouseDown
        {
            get { return this.zMouseDown; }
            set { this.zMouseDown = value; }
        }

        public DateTime MouseDownTime
        {
            get { return this.mouseDownTime; }
            set { this.mouseDownTime = value; }
        }

        public uint TBZMouseUpThreshold
        {
            get { return this.tbZMouseUpThreshold; }
            set { this.tbZMouseUpThreshold = value; }
        }

        public string PrvFlashMsg
        {
            get { return this.prvFlashMsg; }
            set { this.prvFlashMsg = value; }
        }

        #endregion //  Public Properties

    } // TeamBoardEventData //

    #endregion  //  Local Classes


    /// Lorvator wrapper for the multipoint, TeamBoard and PenSync input interfaces
    public class MellaVia : IDisposable
    {
        #region Enums
        
        /// <summary>
        /// The constructor gives every value its own pen-number map, so adding a value needs no
        /// other setup there.
        /// </summary>
        private enum DeviceType
        {
            MultiPoint,
            TeamBoard,
            PenSync,
            Anoto,
            Touch
        } // DeviceType //

        #endregion  //  Enums

        #region Constructors

        public MellaVia()
        {
            multiPointForm = new MultiPointForm(this);

            // Need to call multiPointForm.CreateControl. We don't need the Handle just the side effects.
            multiPointForm.CreateControl();

            // Constructor defaults to primary display. If multipoint prewrite is operated
            // on a non-primary display, the cursor will not map to the multipoint. The
            // following fixes that.
            multiPointForm.Bounds = Screen.FromControl(multiPointForm).Bounds;

            // initialize the device maps inside the device map dictionary
            foreach (DeviceType deviceType in Enum.GetValues(typeof(DeviceType))) {
                // Every device type gets an empty map up front, so the handlers can index
                // InputDeviceListMap without checking for a missing key.
                InputDeviceListMap.Add(deviceType, new Dictionary<uint, uint>());
            }
        }

        #endregion	//	Constructors

        #region Event Handlers

        public event InputEventHandler InputEvent;

        #endregion  //  Event Handlers

        #region Public Member Functions

        /// <summary>
        /// Must run before Start. EnableMultiPoint, WndProc and the handlers all use mp, teamboard
        /// and penSync, which are created only here. numberOfDevices counts only the devices
        /// enumerated at this moment.
        /// </summary>
        public void Init()
        {
            mp = new Lorvator.WizTeach.MultiPoint.MultiPointController(multiPointForm);

            numberOfDevices = mp.EnumerateDevices().Count;

            teamboard = new TeamBoard(multiPointForm);

            penSync = new PenSync(multiPointForm);
        }

        public void Start()
        {
            EnableMultiPoint();
        }

        public void Suspend()
        {
            // if we are going to disable restart this async call:
            // When the 'Start New Screen' is called there are 3 points that
            // need to be set: Begin, Finish, and Initial. This is where the
            // Initial touch that dismissed the the input dialog 'Move' event
            // would leak to the next slide with touch down. To prevent the
            // finish point from getting made while touching down.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            // Disabling is delayed one second on a UI timer. Until the tick,
            // startedMultipointDisable makes TeamBoard events be ignored, while multipoint and
            // PenSync events still flow. Each call starts its own timer.
            timer.Interval = 1000;
            timer.Tick += new EventHandler(disableMultiPoint_Tick);
            timer.Start();
            startedMultipointDisable = true;
            Trace.WriteLine("Started disable multipoint timer");

        }//Suspend

        /// <summary>
        /// Returns 0 before Init has created the controller.
        /// </summary>
        public int NumberOfDetectedMouseDevices() {
            if(mp == null) {
                return 0;
            }

            return mp.NumberOfDetectedDevices();
        } // NumberOfDetectedMouseDevices //

        #endregion  //  Public Member Functions

        #region Private Member Functions

        /// <summary>
        /// The one-shot timer is disposed first so it cannot tick a second time. After Dispose,
        /// which has disabled already, the tick does nothing more.
        /// </summary>
        private void disableMultiPoint_Tick(object sender, EventArgs e)
        {
            (sender as System.Windows.Forms.Timer).Dispose();
            if (!disposed)
            {
                DisableMultiPoint();
            } // if
        }//disableMultiPoint_Tick

        /// <summary>
        /// Enable multipoint
        /// Enable the standard, PenSync and TeamBoard stylus drivers
        /// </summary>
        private void EnableMultiPoint()
        {
            // A failure part-way through is rolled back by DisableMultiPoint, which catches its
            // own exceptions.
            try
            {
                mp.mouseMoved += new MultiPointController.DeviceEventHandler(MPmouseMoved);
                mp.deviceRemoved += new MultiPointController.DeviceEventHandler(MPDeviceRemoved);
                Cursor.Hide();
                mp.addmsgfilter();
                multiPointForm.MultipointEnabled = true;
                multiPointForm.Cursor = new Cursor(Cursor.Current.Handle);
                // The form was sized to its screen in the constructor, so the pointer is confined
                // to that screen.
                System.Windows.Forms.Cursor.Clip = new Rectangle(multiPointForm.Location, multiPointForm.Size);

                // PenSync
                if (penSync.Enable(MultiPointForm.WM_PENSYNC))
                {
                    penSync.MouseEvent += new PenSync.PenSyncMouseEventHandler(PenSyncMouseEvent);
                } // if

                // TeamBoard
                if (teamboard.EnableTBMT())
                {
                    teamboard.TBMove += new EventHandler<TeamBoard.TBTouchEventArgs>(teamboard_TBMove);
                    // calculate the z axis range
                    teamBoardZRange = teamboard.ZCalMax - teamboard.ZCalMin;
                } // if
            }
            catch (Exception ex)
            {
                string trace = "Error EnableMP: " + ex.ToString();
                string display = "Error EnableMP: " + ex.Message;
                Trace.WriteLine(display, trace, false);
                DisableMultiPoint();
            }
        }
        /// <summary>
        /// MultipointEnabled is cleared first, so WndProc stops forwarding and re-clipping before
        /// the handlers are detached. The empty rectangle releases the clip.
        /// </summary>
        private void DisableMultiPoint()
        {
            try
            {
                multiPointForm.MultipointEnabled = false;
                // Removing with a new delegate for the same method detaches the earlier
                // subscription. Removing one that is not attached does nothing.
                mp.mouseMoved -= new MultiPointController.DeviceEventHandler(MPmouseMoved);
                mp.deviceRemoved -= new MultiPointController.DeviceEventHandler(MPDeviceRemoved);
                mp.removemsgfilter();
                multiPointForm.Cursor = new Cursor(Cursor.Current.Handle);
                System.Windows.Forms.Cursor.Show();
                System.Windows.Forms.Cursor.Clip = new System.Drawing.Rectangle();

                // PenSync
                if (penSync.Enabled)
                {
                    penSync.Disable();
                    penSync.MouseEvent -= new PenSync.PenSyncMouseEventHandler(PenSyncMouseEvent);
                } // if

                // TeamBoard
                if (teamboard.Enabled)
                {
                    teamboard.DisableTBMT();
                    teamboard.TBMove -= new EventHandler<TeamBoard.TBTouchEventArgs>(teamboard_TBMove);
                } // if
            }
            catch (Exception ex)
            {
                string trace = "Error CloseMP: " + ex.ToString();
                string display = "Error CloseMP: " + ex.Message;
                Trace.WriteLine(display, trace, false);
            }
            // Reset even when disabling threw, so TeamBoard events are accepted again after a
            // later Start.
            startedMultipointDisable = false;
        }//DisableMultiPoint

        #endregion  //  Private Member Functions

        #region Internal Member Functions

        /// <summary>
        /// Called by the form for every window message while multipoint is enabled.
        /// </summary>
        public void ProcessMultiPointMessage(ref Message message) {
            mp.ProcessMessage(message);
        } // ProcessMultiPointMessage //

        public bool ProcessPenSyncMessage(ref Message message) {
            return penSync.DecodeEvent(ref message);
        } // ProcessPenSyncMessage //

        #endregion  //  Internal Member Functions


        #region Mouse Drivers
        /// <summary>
        /// Pen numbers come from nextDeviceID, one counter shared by all device types, so numbers
        /// do not repeat across MultiPoint, TeamBoard and PenSync. A device handle keeps its number
        /// until it is removed.
        /// </summary>
        void MPmouseMoved(object sender, MultiPointController.MouseEventArgs e)
        {
            Dictionary<uint, uint> multipointInputDeviceListMap = InputDeviceListMap[DeviceType.MultiPoint];

            // check if currently alive into multipoint map table of those that have already sent
            // down by look for handle's input device number into mouse map table
            if (!multipointInputDeviceListMap.ContainsKey((uint)e.Mouse.deviceHandle.ToInt32())) {
                multipointInputDeviceListMap.Add((uint)e.Mouse.deviceHandle.ToInt32(), nextDeviceID++);
            }

            InputEventArgs inputEventArgs = new InputEventArgs();

            inputEventArgs.EventType = MouseEventStateToInputEventType(e.Mouse.state);
            inputEventArgs.PenNumber = multipointInputDeviceListMap[(uint)e.Mouse.deviceHandle.ToInt32()];
            inputEventArgs.X = e.Mouse.x;
            inputEventArgs.Y = e.Mouse.y;
            inputEventArgs.Z = e.Mouse.z;
            //use the screen object. Why? When we count the devices we are only counting
            //when they move, so we are getting a partial list, multidisplay points projected on secondary displays
            //were not making it up to screen size, so they were not moving past here
            if (e.Mouse.y < scrn.WorkingArea.Height)
            {
                OnInputEvent(inputEventArgs);
                // The system cursor follows whichever multipoint device reported last.
                Cursor.Position = new Point(e.Mouse.x, e.Mouse.y);
            }
        } // MPmouseMoved //

        // When multipoint input drivers believe input (pen) has been unplugged, they send 
        // Pnplug_Event == PNP_NEW_DEVICE, mouseEvent.state == 0
        // This appears to happen erroneously on boot up a few times for some reason
        // We map the information as the same as MouseUp but different flags on
        // the WizTeach system can distinguish it from a regular mouseup. This
        // will cause WizTeach to appear to have a stuck input receiver since
        // the correspoinding UP for the recieved DOWN has not been received and
        // will not be received because the unplugged pen will never send
        // a mouseup with real information
        // We will inform WizTeach when a device it had been listening to is removed
        // so it can take the correct action
        void MPDeviceRemoved(object sender, MultiPointController.MouseEventArgs e)
        {
            Dictionary<uint, uint> multipointInputDeviceListMap = InputDeviceListMap[DeviceType.MultiPoint];

            // get the device id
            uint deviceID;
            // A removal for a handle that never sent input is ignored, and no DeviceRemoved is
            // raised.
            if (!multipointInputDeviceListMap.TryGetValue((uint)e.Mouse.deviceHandle.ToInt32(), out deviceID)) {
                return;
            }

            // Dropped before raising, so if the same handle reports again it gets a new pen
            // number.
            multipointInputDeviceListMap.Remove((uint)e.Mouse.deviceHandle.ToInt32());

            InputEventArgs inputEventArgs = new InputEventArgs();
            inputEventArgs.EventType = InputEventType.DeviceRemoved;
            inputEventArgs.PenNumber = deviceID;
            inputEventArgs.X = e.Mouse.x;
            inputEventArgs.Y = e.Mouse.y;
            inputEventArgs.Z = e.Mouse.z;
            OnInputEvent(inputEventArgs);
        } // MPDeviceRemoved //

        /// <summary>
        /// Maps MultiPoint event state to WizTeach input event type
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        private InputEventType MouseEventStateToInputEventType(ushort state)
        {
            switch (state)
            {
                case 1:
                    return InputEventType.MouseDown;
                case 2:
                    return InputEventType.MouseUp;
                case 0:
                default:
                    return InputEventType.MouseMove;
            } // switch //
        } // MouseEventStateToInputEventType //


        #endregion	//	Mouse Drivers
        
        #region Stylus-0 (TeamBoard) Drivers

        /// <summary>
        /// Raw TeamBoard coordinates are scaled by form size over 65535 on both axes. Example:
        /// ContactX 32768 on a 1920-wide form gives about 960.
        /// </summary>
        private const int stylus0MaxAllowedX = 65535;
        private const int stylus1MinAllowedX = 0;

        /// <summary>
        /// A press starts when scaled z rises above this while the stylus is up.
        /// </summary>
        static uint tbZClickThreshold = 55;
        //  Multipoint SDK fields for tweaking mouse down and up sensitivity. 
        //  We map these as our z data (0-100) on mouse up only. More precise 
        //  on mouse down.
        static uint tbZMouseUpThreshold = 55;

        /// <summary>
        /// Belongs to this instance, like the pen numbers in InputDeviceListMap; stylus state,
        /// including PrvFlashMsg and ZMouseDown, survives DisableMultiPoint.
        /// </summary>
        Dictionary<int, TeamBoardEventData> teamboardStyluses = new Dictionary<int, TeamBoardEventData>(2);

        void teamboard_TBMove(object sender, TeamBoard.TBTouchEventArgs e)
        {
            // to make sure we aren't adding extra data into the collection
            if (startedMultipointDisable)
            {
                return;
            }

            // convert TB raw z to wizteach z
            int wizTeachZ = ((e.RawZ - teamboard.ZCalMin ) * 100) / teamBoardZRange;
            // bound global z (TB z is bad)
            if (wizTeachZ < 0)
            {
                wizTeachZ = 0;
            } // if
            if (wizTeachZ > 100)
            {
                wizTeachZ = 100;
            } // if

            ushort mouseEventDownUpState = 0;

            TeamBoardEventData tbEventData;
            Dictionary<uint, uint> teamboardInputDeviceListMap = InputDeviceListMap[DeviceType.TeamBoard];

            // find its unique event data metadata if it doesn't exist make it
            if (!teamboardStyluses.TryGetValue(e.Id, out tbEventData))
            {
                tbEventData = new TeamBoardEventData();
                teamboardStyluses.Add(e.Id, tbEventData);

                // since there is no device number, use the next device id as the pen number
                teamboardInputDeviceListMap.Add((uint)e.Id, nextDeviceID++);
            } // if

            uint penNumber = teamboardInputDeviceListMap[(uint)e.Id];
            
            //	Process mouse down and mouse up for the message
            // While down, a release happens on driver state 0x02, or within 300 ms of the press
            // when z drops below 55. After 300 ms only state 0x02 releases. Otherwise the state
            // stays 0, which is a move.
            if (wizTeachZ > tbZClickThreshold && !tbEventData.ZMouseDown)
            {
                mouseEventDownUpState = 1;  // mouse button down
                tbEventData.ZMouseDown = true;
                tbEventData.MouseDownTime = System.DateTime.Now;
                tbEventData.TBZMouseUpThreshold = 0;
            }
            else if (tbEventData.ZMouseDown
                     && (e.State == 0x02
                         || ((System.DateTime.Now - tbEventData.MouseDownTime).TotalMilliseconds < 300
                             && wizTeachZ < tbZMouseUpThreshold)))
            {
                mouseEventDownUpState = 2;  // mouse button up
                tbEventData.ZMouseDown = false;
                tbEventData.TBZMouseUpThreshold = tbZMouseUpThreshold;
            }

            // Length = 0 clears the reused builder. The text is "id,state,x,y,z", for example
            // "0,1,960,540,75", and is only compared with the previous event.
            multipointMessage.Length = 0;
            multipointMessage.Append(e.Id).Append(",")
                    .Append(mouseEventDownUpState).Append(",")
                    .Append((e.ContactX * (multiPointForm.Width)) / stylus0MaxAllowedX).Append(",")
                    .Append((e.ContactY * (multiPointForm.Height)) / stylus0MaxAllowedX).Append(",")
                    .Append(wizTeachZ);

            // some systems driving both pens is producing multiple flash mt
            // events for the same pen. This identifies 1 down sent per interval
            // and 1 up sent per interval.
            if (multipointMessage.ToString() == tbEventData.PrvFlashMsg)
            {
                return;
            }
            else
            {
                tbEventData.PrvFlashMsg = multipointMessage.ToString();
            }

            // NOTE: Slightly odd usage pattern here.  Multiple MultiPointEvents:
            // were being sent out with the same information.  Numerous attempts at:
            // tracking that info and canceling the messages failed.  So, I do a check
            // for both the heartbeat event and the actual hardware event....
            if ((e.Id == 0 && e.ContactX <= stylus0MaxAllowedX)
                || (e.Id == 1 && e.ContactX >= stylus1MinAllowedX))
            {
                InputEventArgs inputEventArgs = new InputEventArgs();
                inputEventArgs.EventType = MouseEventStateToInputEventType(mouseEventDownUpState);
                inputEventArgs.PenNumber = penNumber;
                inputEventArgs.X = (e.ContactX * (multiPointForm.Width)) / stylus0MaxAllowedX;
                inputEventArgs.Y = (e.ContactY * (multiPointForm.Height)) / stylus0MaxAllowedX;
                inputEventArgs.Z = wizTeachZ;
                OnInputEvent(inputEventArgs);
            } // if
        } // teamboard_TBMove //
        #endregion	//	Stylus-0 (TeamBoard) Drivers

        #region PenSync Drivers
        void PenSyncMouseEvent(object sender, PenSyncEvent penSyncEvent)
        {
            Dictionary<uint, uint> penSyncInputDeviceListMap = InputDeviceListMap[DeviceType.PenSync];

            // find its unique event data metadata if it doesn't exist make it
            if (!penSyncInputDeviceListMap.ContainsKey(penSyncEvent.PenID)) {
                    // since there is no device number, use the next device id as the pen number
                    penSyncInputDeviceListMap.Add(penSyncEvent.PenID, nextDeviceID++);
                } // if

            // pen number is (penSyncEvent.PenID + 1), but we are using the device ID instead
            uint penNumber = penSyncInputDeviceListMap[penSyncEvent.PenID];

            // convert PenSync event type to wizteach event state
            ushort wizTeachEvent = 0;
            if (penSyncEvent.Type == PenSyncEventType.PEN_DOWN)
            {
                wizTeachEvent = 1;
            }
            else if (penSyncEvent.Type == PenSyncEventType.PEN_UP)
            {
                wizTeachEvent = 2;
            }
            else if (penSyncEvent.Type == PenSyncEventType.PEN_MOVE)
            {
                wizTeachEvent = 0;
            }

            InputEventArgs inputEventArgs = new InputEventArgs();
            inputEventArgs.EventType = MouseEventStateToInputEventType(wizTeachEvent);
            inputEventArgs.PenNumber = penNumber;
            inputEventArgs.X = penSyncEvent.X;
            inputEventArgs.Y = penSyncEvent.Y;
            // Force is passed through unscaled, unlike TeamBoard z, which is clamped to 0-100.
            inputEventArgs.Z = penSyncEvent.Force;
            OnInputEvent(inputEventArgs);
        } // PenSyncMouseEvent //
        #endregion	//	PenSync Drivers

        #region Dispose

        bool disposed = false;

        /// <summary>
        /// Runs once; later calls do nothing. Input that is still enabled is disabled first, then
        /// closing the form ends message forwarding to this object.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Cleanup managed resources here.
                    if (multiPointForm.MultipointEnabled)
                    {
                        DisableMultiPoint();
                    } // if
                    multiPointForm.Close();
                }
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion  //  Dispose

        /// <summary>
        /// Handlers run synchronously on the thread that called this. With no subscribers the event
        /// is dropped.
        /// </summary>
        public void OnInputEvent(InputEventArgs inputEventArgs) {
            if (InputEvent != null) {
                InputEvent(this, inputEventArgs);
            } // if
        } // OnInputEvent //

        #region Member Data

        MultiPointForm multiPointForm;
        Lorvator.WizTeach.MultiPoint.MultiPointController mp;
        TeamBoard teamboard;
        int teamBoardZRange;
        PenSync penSync;
        int numberOfDevices;
        bool startedMultipointDisable;
        /// <summary>
        /// Starts at 0, so the first device seen after construction is pen 0.
        /// </summary>
        uint nextDeviceID;

        /// <summary>
        /// Captured once at construction; a later change of primary display is not seen.
        /// </summary>
        Screen scrn = Screen.PrimaryScreen;
        /// <summary>
        /// The outer key is the device type. The inner map goes from device handle or stylus id to
        /// pen number.
        /// </summary>
        Dictionary<DeviceType, Dictionary<uint, uint>> InputDeviceListMap = new Dictionary<DeviceType, Dictionary<uint, uint>>();
        StringBuilder multipointMessage = new StringBuilder(1024);

        #endregion //  Member Data
    }
}//namespace
