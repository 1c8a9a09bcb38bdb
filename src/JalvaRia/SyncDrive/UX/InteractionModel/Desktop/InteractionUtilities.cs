/*
 * Small helpers the forms share for handing work to the desktop shell. OpenBrowser gives a web
 * address to the shell, which opens it in the user's default browser.
 */
using System;
using System.Diagnostics;
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    /// <summary>
    /// Shell helpers used by the forms.
    /// </summary>
    public static class InteractionUtilities
    {
        /// <summary>
        /// Opens the address in the default browser. A failure, such as an empty address or no
        /// registered browser, is logged and the form stays as it is.
        /// </summary>
        /// <param name="url">The web address to open</param>
        public static void OpenBrowser(string url)
        {
            try
            {
                // Off Windows the address is handed to the desktop's opener
                if (OSDetails.IsWindows)
                    Process.Start(url);
                else
                    Process.Start("xdg-open", url);
            }
            catch (Exception ex)
            {
                Log.LogError("Unable to open the browser on \"" + url + "\"", ex);
            }
        }
    }
}
