/*
 * Opens a URL with the platform's standard launcher: the Windows shell, the macOS open command, or
 * xdg-open on any other OS, reporting success as a bool.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SelvoTro.Services
{
    public static class BrowserHelper
    {
        /// <summary>
        /// Open a URL in the user's default browser. Returns false if no browser/handler exists.
        /// </summary>
        public static bool OpenUrl(string url)
        {
            // Blank or whitespace-only input is rejected before any process is started.
            if (string.IsNullOrWhiteSpace(url))
                return false;

            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // With UseShellExecute the Windows shell picks the handler registered for the
                    // URL.
                    Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                    return true;
                }
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // ArgumentList passes the URL as a single argument, so spaces or quotes in it
                    // are not re-split.
                    Process.Start(new ProcessStartInfo { FileName = "open", ArgumentList = { url }, UseShellExecute = false });
                    return true;
                }
                Process.Start(new ProcessStartInfo { FileName = "xdg-open", ArgumentList = { url }, UseShellExecute = false });
                return true;
            }
            catch (Exception)
            {
                // Any launch failure, such as a missing launcher, becomes false; true only means a
                // process was started.
                return false;
            }
        }
    }
}
