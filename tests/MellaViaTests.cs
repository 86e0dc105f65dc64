using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

using Lorvator.WizTeach.MultiInput;
using Lorvator.WizTeach.MultiPoint;
using Stubs;

// The stand-ins keep device state in static fields, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class MellaViaTests : IDisposable
    {
        /// <summary>
        /// Replaced within some tests; Dispose acts on whichever instance is stored here last.
        /// </summary>
        MellaVia mellaVia = new MellaVia();
        List<string> events = new List<string>();
        /// <summary>
        /// Expected positions assume the form's bounds have the primary screen's size.
        /// </summary>
        Rectangle screen = Screen.PrimaryScreen.Bounds;
        IntPtr mouseA = new IntPtr(1), mouseB = new IntPtr(2);

        public MellaViaTests()
        {
            TeamBoardDriver.BoardPresent = false;
            PenSyncDriver.ReceiverPresent = false;
            Mice.Plug(mouseA);
            Mice.Plug(mouseB);
            Listen(mellaVia);
        }

        public void Dispose()
        {
            Mice.Unplug(mouseA);
            Mice.Unplug(mouseB);
            mellaVia.Dispose();
        }

        void Listen(MellaVia host)
        {
            host.InputEvent += (sender, e) => events.Add(e.EventType + " " + e.PenNumber + " " + e.X + "," + e.Y + " " + e.Z);
        }

        void Start(MellaVia host)
        {
            host.Init();
            host.Start();
        }

        /// <summary>
        /// The form-relative centre at which mice start, read off a first move of mouseA by 10, 5.
        /// </summary>
        Point MoveFromCentre()
        {
            Mice.Move(mouseA, 10, 5);
            // Field 2 of the last recorded string is "x,y", and subtracting the 10, 5 move gives
            // the centre; for example, "970,545" gives 960,540.
            string[] position = events[events.Count - 1].Split(' ')[2].Split(',');
            return new Point(int.Parse(position[0]) - 10, int.Parse(position[1]) - 5);
        }

        /// <summary>
        /// Runs the message loop past the one-second timer that Suspend starts.
        /// </summary>
        void WaitForSuspendTimer()
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 1500)
            {
                // DoEvents lets the form's timer fire on this thread, which a plain sleep would
                // not.
                Application.DoEvents();
            }
        }

        #region Multipoint mice

        [Fact]
        public void TwoMiceHaveTheirOwnPensAndPositionsUntilDispose()
        {
            Assert.Equal(0, mellaVia.NumberOfDetectedMouseDevices());
            Start(mellaVia);
            Point centre = MoveFromCentre();
            Mice.Press(mouseA);
            Mice.Move(mouseB, -20, 0);
            Mice.Release(mouseA);

            // Mouse A's position after its 10, 5 move; the press and release do not move it.
            int ax = centre.X + 10, ay = centre.Y + 5;
            // Pen numbers follow the order in which mice first send input, so A is 0 and B is 1,
            // and each mouse reports z as 0.
            Assert.Equal(new[] {
                "MouseMove 0 " + ax + "," + ay + " 0",
                "MouseDown 0 " + ax + "," + ay + " 0",
                "MouseMove 1 " + (centre.X - 20) + "," + centre.Y + " 0",
                "MouseUp 0 " + ax + "," + ay + " 0" }, events);
            // The system cursor is expected at mouse A's position, not at B's later one.
            Assert.Equal(new Point(ax, ay), Cursor.Position);
            Assert.Equal(2, mellaVia.NumberOfDetectedMouseDevices());

            mellaVia.Suspend();
            mellaVia.Dispose();
            Mice.Move(mouseA, 1, 1);
            // After Suspend and Dispose the move raises nothing, so the count stays at 4.
            Assert.Equal(4, events.Count);

            // A MellaVia started after it keeps its mice when the earlier Suspend's timer ticks.
            mellaVia = new MellaVia();
            Listen(mellaVia);
            Start(mellaVia);
            WaitForSuspendTimer();
            Mice.Move(mouseA, 1, 1);
            Assert.Equal(5, events.Count);
        }

        [Fact]
        public void RemovalIsReportedOnlyForMiceThatSentInputAndReplugGetsNewPen()
        {
            Start(mellaVia);
            Point centre = MoveFromCentre();
            // B never sent input, so its removal raises nothing, while A's removal reports pen 0
            // at its last position.
            Mice.Unplug(mouseB);
            Mice.Unplug(mouseA);
            Mice.Plug(mouseA);
            // The replugged A gets the next pen number, 1, and starts again at the centre.
            Mice.Move(mouseA, 0, 0);

            Assert.Equal(new[] {
                "MouseMove 0 " + (centre.X + 10) + "," + (centre.Y + 5) + " 0",
                "DeviceRemoved 0 " + (centre.X + 10) + "," + (centre.Y + 5) + " 0",
                "MouseMove 1 " + centre.X + "," + centre.Y + " 0" }, events);
        }

        [Fact]
        public void MousePositionStartsAtFormCentreAndStaysInsideForm()
        {
            Start(mellaVia);
            Point centre = MoveFromCentre();
            Mice.Move(mouseA, -100000, -100000);
            Mice.Move(mouseA, 100000, 0);

            // With a 1920-wide screen and a centre x of 960, this gives left 0, and the second
            // move stops at 1919.
            int left = centre.X - screen.Width / 2, top = centre.Y - screen.Height / 2;
            Assert.Equal("MouseMove 0 " + left + "," + top + " 0", events[1]);
            Assert.Equal("MouseMove 0 " + (left + screen.Width - 1) + "," + top + " 0", events[2]);
        }

        #endregion

        #region TeamBoard stylus

        void ConnectBoard()
        {
            TeamBoardDriver.BoardPresent = true;
            TeamBoardDriver.ZCalMin = 100;
            TeamBoardDriver.ZCalMax = 1100;
        }

        string Scaled(string type, int pen, int x, int y, int z)
        {
            // Board axes run 0 to 65535, so x 16384 on a 1920-wide screen gives 16384 * 1920 /
            // 65535 = 480 with integer division.
            return type + " " + pen + " " + x * screen.Width / 65535 + "," + y * screen.Height / 65535 + " " + z;
        }

        [Fact]
        public void StylusStrokeIsScaledAndRepeatsAreDropped()
        {
            ConnectBoard();
            Start(mellaVia);
            TeamBoardDriver.Report(0, 0, 16384, 32768, 900);
            TeamBoardDriver.Report(0, 0, 20000, 32768, 900);
            // Identical to the previous report, so no event is expected for it.
            TeamBoardDriver.Report(0, 0, 20000, 32768, 900);
            // State 2 ends the stroke as MouseUp at the last position.
            TeamBoardDriver.Report(0, 2, 20000, 32768, 900);
            // A second stylus id gets pen 1, and its z is (1000 - 100) * 100 / 1000 = 90, where
            // 900 gives 80.
            TeamBoardDriver.Report(1, 0, 40000, 1000, 1000);

            Assert.Equal(new[] {
                Scaled("MouseDown", 0, 16384, 32768, 80),
                Scaled("MouseMove", 0, 20000, 32768, 80),
                Scaled("MouseUp", 0, 20000, 32768, 80),
                Scaled("MouseDown", 1, 40000, 1000, 90) }, events);

            // Dispose releases the board, so a report after it reaches nothing.
            mellaVia.Dispose();
            TeamBoardDriver.Report(1, 0, 40000, 1000, 1000);
            Assert.Equal(4, events.Count);

            // A later MellaVia numbers the styluses that an earlier one saw anew.
            events.Clear();
            mellaVia = new MellaVia();
            Listen(mellaVia);
            Start(mellaVia);
            TeamBoardDriver.Report(1, 0, 40000, 1000, 1000);
            Assert.Equal(new[] { Scaled("MouseDown", 0, 40000, 1000, 90) }, events);
        }

        [Fact]
        public void StylusPressAndReleaseFollowTheZThresholds()
        {
            ConnectBoard();
            Start(mellaVia);
            // With calibration 100 to 1100, the expected z values are 0, 55, 56, 40 and 60 for raw
            // 50, 650, 660, 500 and 700. Here 55 is still a move, 56 presses and 40 releases.
            TeamBoardDriver.Report(0, 0, 100, 100, 50);
            TeamBoardDriver.Report(0, 0, 100, 100, 650);
            TeamBoardDriver.Report(0, 0, 100, 100, 660);
            TeamBoardDriver.Report(0, 0, 100, 100, 500);
            TeamBoardDriver.Report(0, 0, 100, 100, 700);
            // After this pause, a drop to z 40 is expected as a move, not a release.
            System.Threading.Thread.Sleep(350);
            TeamBoardDriver.Report(0, 0, 100, 100, 500);

            Assert.Equal(new[] {
                Scaled("MouseMove", 0, 100, 100, 0),
                Scaled("MouseMove", 0, 100, 100, 55),
                Scaled("MouseDown", 0, 100, 100, 56),
                Scaled("MouseUp", 0, 100, 100, 40),
                Scaled("MouseDown", 0, 100, 100, 60),
                Scaled("MouseMove", 0, 100, 100, 40) }, events);
        }

        [Fact]
        public void WithoutBoardStartStillEnablesMiceAndPens()
        {
            PenSyncDriver.ReceiverPresent = true;
            Start(mellaVia);
            Mice.Move(mouseA, 0, 0);
            PenSyncDriver.Report(1, (int)PenSyncEventType.PEN_DOWN, 5, 6, 7);

            // The pen is numbered 1 because the mouse sent input first and took 0, so pen numbers
            // are shared across device kinds.
            Assert.Equal(2, events.Count);
            Assert.Equal("MouseDown 1 5,6 7", events[1]);
        }

        #endregion

        #region PenSync pens

        [Fact]
        public void PenStrokeRaisesDownMoveUpWithForceAsZ()
        {
            PenSyncDriver.ReceiverPresent = true;
            Start(mellaVia);
            // Pen ids 3 and 4 become pens 0 and 1, positions are expected unscaled, and the force
            // becomes z.
            PenSyncDriver.Report(3, (int)PenSyncEventType.PEN_DOWN, 200, 150, 40);
            PenSyncDriver.Report(3, (int)PenSyncEventType.PEN_MOVE, 220, 160, 45);
            PenSyncDriver.Report(3, (int)PenSyncEventType.PEN_UP, 220, 160, 0);
            PenSyncDriver.Report(4, (int)PenSyncEventType.PEN_DOWN, 10, 20, 30);

            Assert.Equal(new[] {
                "MouseDown 0 200,150 40",
                "MouseMove 0 220,160 45",
                "MouseUp 0 220,160 0",
                "MouseDown 1 10,20 30" }, events);
        }

        [Fact]
        public void OnlyThePenSyncMessageIsConsumed()
        {
            PenSyncDriver.ReceiverPresent = true;
            Start(mellaVia);
            // Any message id other than MultiPointForm.WM_PENSYNC must be left unconsumed and
            // raise nothing.
            Message other = Message.Create(IntPtr.Zero, MultiPointForm.WM_PENSYNC + 1, IntPtr.Zero, IntPtr.Zero);

            Assert.False(mellaVia.ProcessPenSyncMessage(ref other));
            Assert.Empty(events);
        }

        #endregion

        #region Suspend

        [Fact]
        public void SuspendIgnoresStylusAtOnceAndAllInputAfterTimerUntilStart()
        {
            ConnectBoard();
            PenSyncDriver.ReceiverPresent = true;
            Start(mellaVia);
            mellaVia.Suspend();
            TeamBoardDriver.Report(0, 0, 100, 100, 900);
            Mice.Move(mouseA, 0, 0);
            PenSyncDriver.Report(1, (int)PenSyncEventType.PEN_MOVE, 1, 1, 1);
            // Straight after Suspend, the stylus report is dropped while the mouse move and pen
            // report still arrive, giving 2 events.
            Assert.Equal(2, events.Count);

            WaitForSuspendTimer();
            TeamBoardDriver.Report(0, 0, 100, 100, 900);
            Mice.Move(mouseA, 0, 0);
            PenSyncDriver.Report(1, (int)PenSyncEventType.PEN_MOVE, 1, 1, 1);
            // Once the timer has run, all three kinds of input are dropped.
            Assert.Equal(2, events.Count);

            mellaVia.Start();
            Mice.Move(mouseA, 0, 0);
            // Calling Start again restores mouse input.
            Assert.Equal(3, events.Count);
        }

        #endregion
    }
}
