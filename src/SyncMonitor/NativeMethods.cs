using System.Runtime.InteropServices;

namespace SyncMonitor
{
    /// <summary>
    /// Provides access to native methods
    /// </summary>
    internal class NativeMethods
    {
        /// <summary>
        /// Get a Windows message number that is guaranteed to be unique
        /// </summary>
        public static readonly int WM_SHOWME = RegisterWindowMessage("WM_SHOWME");

        /// <summary>
        /// This window placeholder represents a special message to send to all windows
        /// </summary>
        public const int HWND_BROADCAST = 0xffff;

        /// <summary>
        /// Register a new window message
        /// </summary>
        /// <param name="message">Message name</param>
        /// <returns>A unique Windows message number</returns>
        [DllImport("user32")]
        public static extern int RegisterWindowMessage(string message);

        /// <summary>
        /// Post a message to a window.
        /// </summary>
        /// <param name="hwnd">The window to post the message to</param>
        /// <param name="msg">The message number</param>
        /// <param name="wparam">WParam of message</param>
        /// <param name="lparam">LParam of message</param>
        [DllImport("user32")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);
    }
}
