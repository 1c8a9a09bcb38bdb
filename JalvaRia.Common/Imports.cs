using System;
using System.Runtime.InteropServices;
using System.Text;

namespace JalvaRia.Common
{
    /// <summary>
    /// Win32 calls of the program. The shell refresh and OS version calls do nothing off Windows.
    /// </summary>
    public static class Imports
    {
        #region Shell change notification

        public enum HChangeNotifyEventID
        {
            SHCNE_RMDIR = 0x00000010,
            SHCNE_DRIVEADD = 0x00000100,
            SHCNE_ATTRIBUTES = 0x00000800,
            SHCNE_UPDATEITEM = 0x00002000,
            SHCNE_RENAMEFOLDER = 0x00020000,
            SHCNE_FREESPACE = 0x00040000
        }

        [Flags]
        public enum HChangeNotifyFlags
        {
            SHCNF_IDLIST = 0x0000,
            SHCNF_PATHW = 0x0005,
            SHCNF_PATH = SHCNF_PATHW,
            SHCNF_FLUSHNOWAIT = 0x2000
        }

        [DllImport("shell32.dll", EntryPoint = "SHChangeNotify")]
        private static extern void NativeSHChangeNotify(HChangeNotifyEventID wEventId, HChangeNotifyFlags uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// Tells the Windows shell that an item changed; nothing to tell off Windows.
        /// </summary>
        public static void SHChangeNotify(HChangeNotifyEventID wEventId, HChangeNotifyFlags uFlags, IntPtr dwItem1, IntPtr dwItem2)
        {
            if (OSDetails.IsWindows)
            {
                NativeSHChangeNotify(wEventId, uFlags, dwItem1, dwItem2);
            }
        }

        #endregion

        #region Dos devices

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool DefineDosDevice(uint dwFlags, string lpDeviceName, string lpTargetPath);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

        #endregion

        #region OS version

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public short wServicePackMajor;
            public short wServicePackMinor;
            public short wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        [DllImport("kernel32.dll", EntryPoint = "GetVersionEx", CharSet = CharSet.Unicode)]
        private static extern bool NativeGetVersionEx(ref OSVERSIONINFOEX osVersionInfo);

        /// <summary>
        /// Reads the Windows version; off Windows the structure is left as it is.
        /// </summary>
        public static bool GetVersionEx(ref OSVERSIONINFOEX osVersionInfo)
        {
            return OSDetails.IsWindows && NativeGetVersionEx(ref osVersionInfo);
        }

        #endregion

        #region File operations

        public enum FO_Func : uint
        {
            FO_MOVE = 0x0001,
            FO_COPY = 0x0002,
            FO_DELETE = 0x0003,
            FO_RENAME = 0x0004
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        public struct SHFILEOPSTRUCT32
        {
            public IntPtr hwnd;
            public FO_Func wFunc;
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHFILEOPSTRUCT64
        {
            public IntPtr hwnd;
            public FO_Func wFunc;
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode)]
        public static extern int SHFileOperation32(ref SHFILEOPSTRUCT32 lpFileOp);

        [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode)]
        public static extern int SHFileOperation64(ref SHFILEOPSTRUCT64 lpFileOp);

        #endregion
    }
}
