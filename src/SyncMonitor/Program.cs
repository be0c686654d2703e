namespace SyncMonitor
{
    internal static class Program
    {
        /// <summary>
        /// One instance at a time: a second start asks the first window to show itself and exits.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            using (var mutex = new Mutex(true, "DataIntegrator.SyncMonitor", out bool createdNew))
            {
                if (!createdNew)
                {
                    NativeMethods.PostMessage((IntPtr)NativeMethods.HWND_BROADCAST, NativeMethods.WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
        }
    }
}
