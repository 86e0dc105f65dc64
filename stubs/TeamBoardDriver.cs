// Stand-in for the TeamBoard board and its multi-touch driver, which this machine does not have.
using System;

namespace Stubs
{
    public static class TeamBoardDriver
    {
        /// <summary>
        /// The hardware side sets whether a board is attached and its z calibration.
        /// </summary>
        public static bool BoardPresent;
        public static int ZCalMin;
        public static int ZCalMax;

        /// <summary>
        /// Gets each contact report: id, state, x, y, raw z.
        /// </summary>
        static Action<int, int, int, int, int> contactCallback;

        public static bool Open(Action<int, int, int, int, int> callback)
        {
            if (!BoardPresent)
            {
                return false;
            } // if
            contactCallback = callback;
            return true;
        } // Open //

        public static void Close()
        {
            contactCallback = null;
        } // Close //

        /// <summary>
        /// The hardware side: one stylus report to the open driver.
        /// </summary>
        public static void Report(int id, int state, int x, int y, int rawZ)
        {
            if (contactCallback != null)
            {
                contactCallback(id, state, x, y, rawZ);
            } // if
        } // Report //
    } // TeamBoardDriver //
}
