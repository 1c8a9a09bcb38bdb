/*
 * Static helpers for the desktop client: open the synced drive in the platform's file browser,
 * copy dropped files and folders into it, format byte counts, log network state, read assembly
 * attributes and compare dotted version strings. The drive helpers act only while
 * ApplicationDirector.LoginStatusManager reports a login; a drop made earlier is parked on
 * CommandLineManager with PostLogInProcessing set. The drive root comes from the registry's drive
 * letter on Windows and from PathManager.GetDrivePath elsewhere, and CopyFiles branches on the
 * platform: a managed recursive copy off Windows, one shell copy call on Windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Net.NetworkInformation;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig ;
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Application.TaskModel
{
    public static class ApplicationUtilities
    {
        /// <summary>
        /// Checks for the login status from LoginStatusManager
        /// </summary>
        private static bool IsloggedIn()
        {
            // Both drive helpers check this first: ShowVDrive then does nothing, and
            // DragAndDropFiles defers the drop.
            return ApplicationDirector.LoginStatusManager.IsloggedIn();
        }

        /// <summary>
        /// Shows explorer window displaying drive
        /// </summary>
        public static void ShowVDrive()
        {
            if (IsloggedIn())
            {
                RegistryProvider rh = new RegistryProvider();

                // On Windows the root is the letter plus ":\\", so "S" gives "S:\\"; off Windows
                // the letter is read but only the folder path is used.
                string drive = rh.AssignedVDrive;
                // Off Windows no drive letter is mapped: the drive folder is opened with the desktop's opener
                string root = OSDetails.IsWindows ? drive + ":\\" : ApplicationDirector.PathManager.GetDrivePath();

                // On Windows an assigned value of "-" opens nothing; off Windows only the
                // existence check below decides.
                if (drive != "-" || !OSDetails.IsWindows)
                {
                    DirectoryInfo di = new DirectoryInfo(root);

                    if (di.Exists)
                    {
                        // A missing root opens nothing and reports nothing; otherwise the root is
                        // the single argument to explorer.exe or xdg-open.
                        Process.Start(OSDetails.IsWindows ? "explorer.exe" : "xdg-open", root);
                    }
                }
            }
        }

        /// <summary>
        /// Copies Dragged and Dropped files into the synced drive
        /// </summary>
        public static void DragAndDropFiles(string[] Args)
        {
            // An empty argument array does nothing at all: it is neither copied nor parked for
            // after login.
            if (Args.Length > 0)
            {
                if (IsloggedIn())
                {
                    RegistryProvider rh = new RegistryProvider();

                    // Off Windows a separator is appended because CopyFiles builds targets by
                    // plain concatenation, so the root must end in one.
                    string drive = rh.AssignedVDrive;
                    // Off Windows no drive letter is mapped: the drive folder itself is the sync root
                    string root = OSDetails.IsWindows ? drive + ":\\" : ApplicationDirector.PathManager.GetDrivePath() + Path.DirectorySeparatorChar;

                    if (drive != "-" || !OSDetails.IsWindows)
                    {
                        DirectoryInfo di = new DirectoryInfo(root);

                        if (di.Exists)
                        {
                            // Any exception from the copy is swallowed; files copied before the
                            // failure stay in the drive and nothing is reported.
                            try
                            {
                                CopyFiles(root, Args);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                else
                {
                    if (Args.Length > 0)
                    {
                        // Without a login the drop is kept instead of copied, replacing any
                        // earlier parked arguments.
                        ApplicationDirector.CommandLineManager.Args = Args ;
                        ApplicationDirector.CommandLineManager.PostLogInProcessing = true ;
                    }
                }
            }
        }

        /// <summary>
        /// Each entry in Args lands at the top of the drive under its own last path segment;
        /// syncDrive must end with a separator.
        /// </summary>
        private static void CopyFiles(string syncDrive, string[] Args)
        {
            if (!OSDetails.IsWindows)
            {
                // No shell copy off Windows: files, and folders with their files, are copied here; switches are no paths
                foreach (string path in Args.Select(a => a.TrimEnd(Path.DirectorySeparatorChar)))
                {
                    // TrimEnd runs first because FileInfo("/a/docs/").Name is empty. A folder
                    // yields its files at any depth, a file yields itself, and anything else, such
                    // as a missing path or a switch, yields nothing.
                    string[] files = Directory.Exists(path) ? Directory.GetFiles(path, "*", SearchOption.AllDirectories) : File.Exists(path) ? new[] { path } : new string[0];
                    foreach (string file in files)
                    {
                        // The part after the dropped path is kept: path "/home/u/docs", file
                        // "/home/u/docs/a/b.txt" and drive "/sync/" give "/sync/docs/a/b.txt"; a
                        // dropped file "/x/f.txt" gives "/sync/f.txt".
                        string target = syncDrive + new FileInfo(path).Name + file.Substring(path.Length);
                        // Parent folders are created as needed and File.Copy overwrites an
                        // existing target; empty folders are not recreated, as only files are
                        // enumerated.
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(file, target, true);
                    }
                }
                return;
            }
            // SHFileOperation takes lists whose entries each end in a null character, with one
            // more null closing the list; FOF_MULTIDESTFILES pairs sources and destinations by
            // position. Args {"C:\\a\\x.txt", "C:\\b"} with drive "S:\\" give pFrom
            // "C:\\a\\x.txt\0C:\\b\0\0" and pTo "S:\\x.txt\0S:\\b\0\0".
            if (Args.Length > 0)
            {
                StringBuilder fromPaths = new StringBuilder();
                StringBuilder toPaths = new StringBuilder();

                foreach (string dir in Args)
                {
                    fromPaths.Append(dir);
                    fromPaths.Append('\0');
                    toPaths.Append(syncDrive);
                    toPaths.Append(new FileInfo(dir).Name);
                    toPaths.Append('\0');
                }
                fromPaths.Append('\0');
                toPaths.Append('\0');

                // Both branches fill the same fields; only the struct type and import differ.
                if (IntPtr.Size == 8)   // 64 Bit need a different marshaling
                {
                    Imports.SHFILEOPSTRUCT64 fileOp = new Imports.SHFILEOPSTRUCT64();

                    // With no owner window and no silencing or no-confirmation flags, the shell
                    // may show its own progress and overwrite prompts.
                    fileOp.hwnd = IntPtr.Zero;
                    fileOp.wFunc = Imports.FO_Func.FO_COPY;
                    fileOp.pFrom = fromPaths.ToString();
                    fileOp.pTo = toPaths.ToString();
                    fileOp.fFlags = 1;    // FOF_MULTIDESTFILES
                    Imports.SHFileOperation64(ref fileOp);
                }
                else                    // 32 Bit (ok but not recommended for manipulating 64 Bit long ints
                {
                    Imports.SHFILEOPSTRUCT32 fileOp = new Imports.SHFILEOPSTRUCT32();

                    fileOp.hwnd = IntPtr.Zero;
                    fileOp.wFunc = Imports.FO_Func.FO_COPY;
                    fileOp.pFrom = fromPaths.ToString();
                    fileOp.pTo = toPaths.ToString();
                    fileOp.fFlags = 1;    // FOF_MULTIDESTFILES
                    Imports.SHFileOperation32(ref fileOp);
                }
            }
        }

        /// <summary>
        /// Indexed by the number of divisions by 1024 applied.
        /// </summary>
        private static string[] _sizeOrders = { "B", "KB", "MB", "GB", "TB", "PB" };

        /// <summary>
        /// Counts up to 65536 inclusive print as "0.0 B", and larger ones always reach at least KB,
        /// so B only appears as zero. 1572864 becomes 1536 KB then 1.5 MB, giving "1.5 MB"; 1024 PB
        /// and more stay in PB. The decimal separator follows the current culture.
        /// </summary>
        public static string FormatSizeAsBytes(UInt64 bytes)
        {
            int order = 0;
            UInt64 min = 64 * 1024;
            double size = Math.Max(0, bytes) > min ? bytes : 0;
            while (size >= 1024 && order + 1 < _sizeOrders.Length)
            {
                order++;
                size /= 1024;
            }

            return string.Format("{0:0.0} {1}", size, _sizeOrders[order]);
        }

        public static void LogNetworkDetails()
        {
            Log.LogInformation(" ");

            bool networkAvailable = NetworkInterface.GetIsNetworkAvailable();
            string s = string.Format("Network info: Is Network available: {0}", networkAvailable.ToString());
            Log.LogInformation(s);

            // Every interface is listed, loopback and down ones included, each with its
            // OperationalStatus.
            NetworkInterface[] nis = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface ni in nis)
            {
                s = string.Format("Network info:   {0} is {1}", ni.Name, ni.OperationalStatus);
                Log.LogInformation(s);
            }

            Log.LogInformation(" ");
        }

        /// <summary>Grabs the assembly publisher root</summary>
        /// <returns>The root (when expressed as old-style dotted ipv4 notation)
        /// for the assembly publisher</returns>
        public static string AssemblyPublisherRoot()
        {
            // Empty unless the assembly carries exactly one such attribute; the executing assembly
            // is read when there is no entry assembly.
            string publisherRoot = "";
            object[] attributes = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetCustomAttributes(typeof(AssemblyPublisherRootAttribute), false);
            if (attributes.Length == 1 && attributes[0] is AssemblyPublisherRootAttribute)
            {
                AssemblyPublisherRootAttribute publisherRootAttribute = (AssemblyPublisherRootAttribute)attributes[0];
                publisherRoot = publisherRootAttribute.Root;
            }
            return publisherRoot;
        }

        /// <summary>
        /// Grabs the assembly title
        /// </summary>
        public static string AssemblyTitle
        {
            get
            {
                // Only the entry assembly is read here; a missing or empty title gives the
                // executing assembly's file name without extension, taken from its CodeBase URI.
                object[] attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (attributes.Length > 0)
                {
                    AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
                    if (titleAttribute.Title != "")
                    {
                        return titleAttribute.Title;
                    }
                }
                return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
            }
        }

        /// <summary>
        /// Grabs the assembly version
        /// </summary>
        public static string AssemblyVersion
        {
            get
            {
                return Assembly.GetEntryAssembly().GetName().Version.ToString();
            }
        }

        /// <summary>
        /// Each piece goes through Convert.ChangeType, so an empty or non-numeric piece (as in
        /// "1..2") throws FormatException and a too-large one OverflowException; nothing is caught
        /// here.
        /// </summary>
        internal static List<T> splitToList<T>(string s, Char separator)
        {
            string[] list = s.Split(separator);
            List<T> result = new List<T>();

            foreach (string item in list)
            {
                result.Add((T)Convert.ChangeType(item, typeof(T)));
            }

            return result;
        }

        public static bool isNewVersion(string oldVersion, string newVersion)
        {
            // Verssions might be in the form of 1.5.12.17 so we need to check for lower versions

            if (0 != string.Compare(oldVersion, newVersion, true))
            {
                // Conversion errors from splitToList reach the caller.
                List<Int32> oldNumbers = splitToList<Int32>(oldVersion, '.');
                List<Int32> newNumbers = splitToList<Int32>(newVersion, '.');

                for (int i = 0; i < oldNumbers.Count; i++)
                {
                    if (i < newNumbers.Count && oldNumbers[i] < newNumbers[i])
                    {
                        break;
                    }

                    // A new version without this part, all parts before it equal, is no newer (1.5.12 after 1.5.12.17)
                    if (i >= newNumbers.Count || oldNumbers[i] > newNumbers[i])
                    {
                        Log.LogInformation("No update available");
                        return false;
                    }
                }

                // Also reached when every old part matched and the new version has more parts: 1.5
                // then 1.5.1 returns true, and so do 1.5 and 1.5.0.
                Log.LogInformation("Update available");

                return true;
            }

            return false;
        }
        /// <summary>
        /// Grabs the assembly description
        /// </summary>
        public static string AssemblyDescription
        {
            get
            {
                object[] attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyDescriptionAttribute)attributes[0]).Description;
            }
        }
        /// <summary>
        /// Grabs the assembly product
        /// </summary>
        public static string AssemblyProduct
        {
            get
            {
                object[] attributes = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyProductAttribute)attributes[0]).Product;
            }
        }

        public static string AssemblyProductWithoutSpaces
        {
            get
            {
                // Only space characters go: "Sync Drive" gives "SyncDrive".
                return (AssemblyProduct.Replace(" ", string.Empty));
            }
        }

        /// <summary>
        /// Grabs the assembly copyright
        /// </summary>
        public static string AssemblyCopyright
        {
            get
            {
                object[] attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
        }

        /// <summary>
        /// Grabs the assembly company
        /// </summary>
        public static string AssemblyCompany
        {
            get
            {
                object[] attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyCompanyAttribute)attributes[0]).Company;
            }
        }

        /// <summary>
        /// Grabs the assembly trademark
        /// </summary>
        public static string AssemblyTrademark
        {
            get
            {
                object[] attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyTrademarkAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((AssemblyTrademarkAttribute)attributes[0]).Trademark;
            }
        }

        /// <summary>
        /// Determines whether the OS is 64 bit or not
        /// </summary>
        /// <returns>true if the OS x64</returns>
        public static bool Is64BitOs()
        {
            // This tests the pointer size of the process, so a 32-bit process on 64-bit Windows
            // gets false.
            return (IntPtr.Size == 4 ? false : true);
        }
    }

    /// <summary>
    /// Attribute class for AssemblyPublisherRoot assembly attributes.
    /// </summary>
    /// <remarks>
    /// Since this is a 'domain-specific' attribute, I've added it here rather than 
    /// in AssemblyInfo.cs, even though .NET assembly 'standard' attributes are set in 
    /// AssemblyInfo.cs.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyPublisherRootAttribute : Attribute
    {
        /// <summary>
        /// The root for the assembly publisher (ex. "1.1.0.0")
        /// </summary>
        public string Root { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="root">AssemblyPublisherRoot</param>
        public AssemblyPublisherRootAttribute(string root)
        {
            // The private setter keeps Root fixed after construction.
            Root = root;
        }
    }

}
