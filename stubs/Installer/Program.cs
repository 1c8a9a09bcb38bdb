// Stand-in for the application installer: the program downloads it when the config offers an update
// and starts it. It records that it ran by appending one line (time, own path, arguments) to
// installer-ran.txt in the folder named by the environment variable INSTALLER_RAN_DIR, or else next to
// itself, and exits 0.

using System;
using System.IO;
using System.Reflection;

namespace Installer
{
    /// <summary>
    /// Entry point of the stand-in installer.
    /// </summary>
    internal static class Program
    {
        #region Main

        /// <summary>
        /// Appends the line to installer-ran.txt and exits 0.
        /// </summary>
        /// <param name="args">Arguments given by the caller; written to the line as they are.</param>
        /// <returns>Always 0.</returns>
        private static int Main(string[] args)
        {
            string self = Assembly.GetEntryAssembly().Location;
            string folder = Environment.GetEnvironmentVariable("INSTALLER_RAN_DIR");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.GetDirectoryName(self);
            }
            File.AppendAllText(Path.Combine(folder, "installer-ran.txt"),
                DateTime.UtcNow.ToString("o") + "\t" + self + "\t" + string.Join(" ", args) + Environment.NewLine);
            return 0;
        }

        #endregion
    }
}
