namespace SyncMonitor
{
    /// <summary>
    /// The program's images, embedded in the assembly.
    /// </summary>
    internal static class Resources
    {
        public static Image btnOptions => Image.FromStream(typeof(Resources).Assembly.GetManifestResourceStream("SyncMonitor.btnOptions.png"));
    }
}
