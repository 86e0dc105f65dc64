namespace Lorvator.WizTeach.Logging
{
    /// <summary>
    /// Writes to System.Diagnostics.Trace. The three-argument form traces the full text and
    /// shows the short one to the user only when asked to.
    /// </summary>
    public static class Trace
    {
        public static void WriteLine(string message)
        {
            System.Diagnostics.Trace.WriteLine(message);
        } // WriteLine //

        public static void WriteLine(string display, string trace, bool showUser)
        {
            System.Diagnostics.Trace.WriteLine(trace);
            if (showUser)
            {
                System.Windows.Forms.MessageBox.Show(display);
            } // if
        } // WriteLine //
    } // Trace //
}
