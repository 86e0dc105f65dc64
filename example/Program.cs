using System;
using System.Diagnostics;
using System.Windows.Forms;

using Lorvator.WizTeach.MultiInput;
using Lorvator.WizTeach.MultiPoint;
using Stubs;

namespace Example
{
    /// <summary>
    /// The host program's part, with the stand-ins' hardware side playing two mice, a TeamBoard
    /// stylus and a PenSync pen.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            IntPtr mouseA = new IntPtr(101), mouseB = new IntPtr(102);
            Mice.Plug(mouseA);
            Mice.Plug(mouseB);
            TeamBoardDriver.BoardPresent = true;
            TeamBoardDriver.ZCalMin = 100;
            TeamBoardDriver.ZCalMax = 1100;
            PenSyncDriver.ReceiverPresent = true;

            MellaVia mellaVia = new MellaVia();
            mellaVia.Init();
            mellaVia.InputEvent += (sender, e) =>
                Console.WriteLine("{0} pen {1} at {2},{3} z {4}", e.EventType, e.PenNumber, e.X, e.Y, e.Z);
            mellaVia.Start();

            Console.WriteLine("-- two mice");
            Mice.Move(mouseA, 10, 5);
            Mice.Press(mouseA);
            Mice.Move(mouseB, -20, 0);
            Mice.Release(mouseA);
            Mice.Unplug(mouseA);

            Console.WriteLine("-- TeamBoard stylus");
            // Board coordinates run to 65535 and are scaled to the screen, z is (900 - 100) * 100
            // / (1100 - 100) = 80, and the state 2 report ends the stroke.
            TeamBoardDriver.Report(0, 0, 16384, 16384, 900);
            TeamBoardDriver.Report(0, 0, 32768, 16384, 900);
            TeamBoardDriver.Report(0, 2, 32768, 16384, 900);

            Console.WriteLine("-- PenSync pen");
            PenSyncDriver.Report(3, (int)PenSyncEventType.PEN_DOWN, 200, 150, 40);
            PenSyncDriver.Report(3, (int)PenSyncEventType.PEN_MOVE, 220, 160, 45);
            PenSyncDriver.Report(3, (int)PenSyncEventType.PEN_UP, 220, 160, 0);

            Console.WriteLine("mouse devices detected: {0}", mellaVia.NumberOfDetectedMouseDevices());

            mellaVia.Suspend();
            Stopwatch clock = Stopwatch.StartNew();
            // Runs the message loop past the one-second timer that Suspend starts, which is what
            // makes the three reports below reach nothing.
            while (clock.ElapsedMilliseconds < 1500)
            {
                Application.DoEvents();
            }
            Console.WriteLine("-- after Suspend (nothing follows)");
            Mice.Move(mouseB, 5, 5);
            TeamBoardDriver.Report(1, 0, 100, 100, 900);
            PenSyncDriver.Report(3, (int)PenSyncEventType.PEN_DOWN, 10, 10, 40);

            // Dispose releases the board, so later stylus reports have no callback to reach.
            mellaVia.Dispose();
        }
    }
}
