using System.Diagnostics;

namespace Recorder.Toaster
{
    public static class ProcessLauncher
    {
        /// <summary>
        /// Opens an address in the default browser, or a folder in Explorer, through the shell
        /// (a plain Process.Start no longer goes through the shell).
        /// </summary>
        public static void OpenUrl(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
