using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRia.Common
{
    /// <summary>
    /// Converts lists to a list of a base type.
    /// </summary>
    public static class Covariance
    {
        public static List<TOut> ConvertList<TIn, TOut>(List<TIn> list) where TIn : TOut
        {
            return list.Cast<TOut>().ToList();
        }
    }

    /// <summary>
    /// Details of the operating system the program runs on.
    /// </summary>
    public static class OSDetails
    {
        /// <summary>
        /// The OS version, as sent in the client identifier headers.
        /// </summary>
        public static string GetOSPlatformIdentifier()
        {
            Version v = Environment.OSVersion.Version;
            return v.Major + "." + v.Minor;
        }

        /// <summary>
        /// True when running on Windows, where the Win32 calls of <see cref="Imports"/> exist.
        /// </summary>
        public static bool IsWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }
    }
}
