using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.RESTModel;
using System.Security.Cryptography;

namespace JalvaRia.SyncDrive.Domain.DataModel
{
    /// <summary>
    /// The callback receives an untyped object, the same one AddToBuffer accepts alongside it.
    /// </summary>
    public delegate void ExecuteMessage(object obj);

    /// <summary>
    /// The handler type of IDBProvider.OnFileModified.
    /// </summary>
    public delegate void FileModifiedHandler(FileEntity file);

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    public class Resource
    {
        /// <summary>
        /// Created on the first read of ResourceManager and reused by every later lookup.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;

        /// <summary>
        /// Stays null until Culture is set; GetString given a null culture falls back to the
        /// current UI culture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;

        /// <summary>
        /// The constructor is internal while every member is static, so code outside the assembly
        /// can't create instances.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resource()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            // The base name "Domain.DataModel.Resource" must match the embedded resource name,
            // which is not this class's namespace. If the name doesn't match, GetString throws
            // MissingManifestResourceException on first lookup.
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Domain.DataModel.Resource", typeof(Resource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            // The field is static, so setting the culture changes the Schema and SchemaDelta
            // lookups for every caller.
            set
            {
                resourceCulture = value;
            }
        }

        /// <summary>
        /// Returns the string stored under the key "Schema"; GetString returns null if the key is
        /// absent.
        /// </summary>
        public static string Schema
        {
            get
            {
                return ResourceManager.GetString("Schema", resourceCulture);
            }
        }

        /// <summary>
        /// Uses the same lookup as Schema, with the key "SchemaDelta".
        /// </summary>
        public static string SchemaDelta
        {
            get
            {
                return ResourceManager.GetString("SchemaDelta", resourceCulture);
            }
        }
    }

    #region Interfaces
    /// <summary>
    /// AddTodo takes a data string and an operation, but RemoveTodo takes only the data string, so
    /// removal is keyed by Data alone.
    /// </summary>
    public interface TodoEntity
    {
        string Data { get; set; }

        long Operation { get; set; }
    }

    /// <summary>
    /// The base is written as global::Domain.DataModel because, inside this namespace, an
    /// unqualified "Domain" resolves to JalvaRia.SyncDrive.Domain. References such as
    /// Domain.DataModel.FolderEntity therefore point to this namespace's own types.
    /// </summary>
    public interface FileEntity : global::Domain.DataModel.VaultEntity
    {
        string Local { get; set; }

        long RowId { get; set; }

        string Remote { get; set; }

        string Hash { get; set; }

        long Status { get; set; }

        long Operation { get; set; }

        long Error { get; set; }

        long Length { get; set; }

        long Progress { get; set; }

        DateTime LastUpdate { get; set; }

        DateTime RemoteUpdate { get; set; }

        /// <summary>
        /// This is an object reference, whereas FolderEntity.Parent is a plain long.
        /// </summary>
        Domain.DataModel.FolderEntity Parent { get; set; }

        string Additional1 { get; set; }

        long Origin { get; set; }
    }

    public interface FolderEntity : global::Domain.DataModel.VaultEntity
    {
        long RowId { get; set; }

        string LocalPath { get; set; }

        string Additional1 { get; set; }

        string RemotePath { get; set; }

        long Status { get; set; }

        DateTime LastUpdate { get; set; }

        DateTime RemoteUpdate { get; set; }

        long Error { get; set; }

        /// <summary>
        /// This is a long rather than an object, unlike FileEntity.Parent.
        /// </summary>
        long Parent { get; set; }

        long Operation { get; set; }

    }

    /// <summary>
    /// Derives from IDisposable, so callers release the store with using or Dispose.
    /// </summary>
    public interface IDBProvider : IDisposable
    {
        #region Events
        event Domain.DataModel.FileModifiedHandler OnFileModified;
        #endregion
        
        List<FileEntity> GetLastModified(long limit);

        #region Folders
        #region Commons
        bool Create();

        bool CreateSchema();

        bool ApplySchemaDelta();

        int ExecuteCommand(string sql);

        int GetCountOfNormalizedEntriesLike(string filter, string folder);

        bool RemoveJob(long parent);
        #endregion
        #region Todo
        TodoEntity AddTodo(string data, long operation);

        void RemoveTodo(string data);

        List<TodoEntity> GetTodo();
        #endregion

        #region Watcher
        WatcherEntity AddWatcher(string path);

        bool RemoveWatcher(string path);

        List<WatcherEntity> GetWatchers();

        WatcherEntity GetWatcher(string path);
        #endregion

        #region PendingUploads
        List<PendingUploadEntity> GetPendingUploads();

        bool AddPendingUpload(long parent, string rel);

        bool ApplyPendingUpload(long parent);

        PendingUploadEntity GetPendingUploadByParent(long parent);

        /// <summary>
        /// The folders set is passed by ref, so the implementation may fill it or replace the
        /// caller's instance.
        /// </summary>
        bool AreTherePendingOperations(ref HashSet<string> folders, bool excludeUploads);
        #endregion
        #region IO_Ops
        List<IIoOperationEntity> GetIOs(long parent, long operation);

        IIoOperationEntity AddIO(long parent, long operation, long size, string token, string checksum);

        bool RemoveIOs(long parent, long operation);
        #endregion

        #region Folder
        Domain.DataModel.FolderEntity GetFolderByLocalPath(string path, long origin);

        Domain.DataModel.FolderEntity AddFolderLocal(string path);

        Domain.DataModel.FolderEntity AddFolderForBackup(string path);

        void AddFolderForAwaitingProcessing(string path);

        bool Update(Domain.DataModel.FolderEntity folder, string[] fields);

        bool RemoveFolder(long rowId);

        Domain.DataModel.FolderEntity GetFolderByRemotePath(string path, long origin);

        bool MarkFolderForDeleteFromRemotePath(string remotePath, long origin);

        Dictionary<string, FolderEntity> GetFoldersRemote(string path, long origin);

        Domain.DataModel.FolderEntity AddFolderRemote(string path);

        void ClearFolderOperation(Domain.DataModel.FolderEntity folder);

        Dictionary<string, Domain.DataModel.FolderEntity> GetFoldersLocal(string path, long origin);

        /// <summary>
        /// The two GetNextFolder overloads differ only in how the wait is given: an int or a
        /// TimeSpan.
        /// </summary>
        Domain.DataModel.FolderEntity GetNextFolder(long status, long operation, long origin, int timeout);

        Domain.DataModel.FolderEntity GetNextFolder(long status, long operation, long origin, TimeSpan t);

        long GetRootStatus(string root);

        bool MarkFolderForDeleteFromRemote(string remotePath, long origin);

        void SetFolderStatus(Domain.DataModel.FolderEntity folder);

        /// <summary>
        /// Both paths are ref parameters, so the caller's strings may be read and overwritten.
        /// </summary>
        bool IsParentPendingRename(long parentRowId, ref string currentRemotePath, ref string oldRemotePath);

        bool ChangeLocalAndRemoteFolder(Domain.DataModel.FolderEntity folder, string newPath, long origin);

        bool MarkFolderForRenameFromLocalPath(string oldPath, string newPath, long origin);

        void UpdateFolderRemotePathCascade(Domain.DataModel.FolderEntity folder, string path);

        void UpdateFolderStatus(Domain.DataModel.FolderEntity folder);

        Domain.DataModel.FolderEntity AddFolderRemote(string remotePath, string localPath);

        bool UpdateFromRename(Domain.DataModel.FolderEntity folder, string[] fields);

        bool FolderContainsKey(Domain.DataModel.FolderEntity folder, string key);

        void SetCurrentFolderStatus(Domain.DataModel.FolderEntity folder);
        #endregion
        #endregion

        #region Files
        #region File
        bool UpdateFileProgress(Domain.DataModel.FileEntity file, long progress, long size);
        Domain.DataModel.FileEntity GetFile(long rowID);
        Domain.DataModel.FileEntity GetFileLocal(string path, long origin);

        Domain.DataModel.FileEntity GetFileLocal(long parent, string name);

        Domain.DataModel.FileEntity GetFileLocal(string parent, string name, long origin);

        Domain.DataModel.FileEntity AddFileLocal(string path, long length, long operation, long origin, string additional1);

        Domain.DataModel.FileEntity AddFileLocal(string path, long length, long operation, long origin);

        Domain.DataModel.FileEntity AddFileForUpload(string path, long origin);

        bool Remove(Domain.DataModel.FileEntity file);

        string ResetPartialDownload();

        long DeltaOfFilesOnDiskFromTheVault();

        bool FileChanged(string path, long origin);

        List<FileEntity> GetFilesLocal(string parentPath, long origin);

        Domain.DataModel.FileEntity GetNextFile(long status, long operation, long origin);

        Domain.DataModel.FileEntity AddFileRemote(VaultFile file, long operation, long origin);

        List<FileEntity> GetFilesRemote(string parentPath, long origin);

        bool ChangeLocalAndRemoteFilename(Domain.DataModel.FileEntity file, string newLocalAndRemoteFilename);

        bool MarkFileForRenameFromLocalPath(string oldPath, string newPath, long origin);

        bool MarkFileForDeleteFromRemote(string remotePath, string remoteName, long origin);

        bool UpdateByRemote(Domain.DataModel.FileEntity file, string[] fields);

        bool UpdateStatus(Domain.DataModel.FileEntity file, long status);

        bool Update(Domain.DataModel.FileEntity file, string[] fields, bool forceRemote);

        bool Update(Domain.DataModel.FileEntity file, string[] fields);

        Domain.DataModel.FileEntity GetNextFile(long status, long operation);

        Domain.DataModel.FileEntity GetFileRemote(string parent, string name, long origin);

        long GetPrevailingFileStatus();
        #endregion
        #region Temp Files
        Domain.DataModel.FileEntity AddTempFileForProcessing(string path, long origin);

        bool PrepareTempFileForUpload(string tempPath, string targetPath, long origin);

        bool PurgeTempFiles();

        /// <summary>
        /// Results come back through the ref list, which the implementation may add to or replace.
        /// </summary>
        void GetTempFilesForProcessing(ref List<Domain.DataModel.FileEntity> Files);

        Domain.DataModel.FileEntity FindTempFile(string path);
        #endregion
        
        /// <summary>
        /// The two counts are returned through the ref ints rather than as a return value.
        /// </summary>
        void GetCountOfFilesPending(ref int pendingUpload, ref int pendingDownload);
        #endregion

        #region Generic Vaults
        /// <summary>
        /// Link types are qualified with global:: for the same namespace reason as FileEntity's
        /// base.
        /// </summary>
        bool InsertLink(global::Domain.DataModel.LinkEntity link);

        List<global::Domain.DataModel.LinkEntity> GetLinks(long parent, long parentType);

        bool DeleteLinks(long parent, long parentType);
        #endregion
    }

    /// <summary>
    /// Each AddToBuffer call pairs an object with the ExecuteMessage delegate that handles it.
    /// </summary>
    public interface IDBQueueProvider : IDisposable
    {
        void AddToBuffer(object obj, ExecuteMessage executionDelegate);

        void EmptyBuffer();

        bool IsBufferEmpty();
    }

    /// <summary>
    /// Path and Repository match the "path" and "repository" columns of the watcher table
    /// constants.
    /// </summary>
    public interface WatcherEntity
    {
        string Path { get; set; }

        long Repository { get; set; }
    }

    /// <summary>
    /// AddPendingUpload takes a parent and a rel, and GetPendingUploadByParent looks an entry up by
    /// its parent.
    /// </summary>
    public interface PendingUploadEntity
    {
        string Rel { get; set; }

        long Parent { get; set; }
    }
    #endregion

    #region Utilities
    /// <summary>
    /// SyncRoot is static, so one value is shared by every caller and affects every later call to
    /// GenerateRemotePathOptionallyWithRoot.
    /// </summary>
    public class DataModelUtilities
    {
        /// <summary>
        /// Root of the sync folder where no drive letter is mapped to it (off Windows: the drive folder
        /// itself, without a trailing separator); null where the "X:\" drive convention applies.
        /// </summary>
        public static string SyncRoot { get; set; }

        public static string FormatSize(long size)
        {
            string sizeString = "";
            StringBuilder buffer = new StringBuilder(50);
            if (!OSDetails.IsWindows)
            {
                // No Shlwapi here: the same "1.5 MB" style, in managed code.
                string[] units = { "bytes", "KB", "MB", "GB", "TB", "PB" };
                double value = size;
                int unit = 0;
                // Divides by 1024 until the value drops below 1024, stopping at PB. For example,
                // 1536 gives 1.5 with unit 1, and 1073741824 gives 1 with unit 3.
                for (; value >= 1024 && unit < units.Length - 1; unit++) value /= 1024;
                // Unit 0 prints the raw integer, which is also where negative sizes land. The
                // "0.##" format drops trailing zeros and uses the current culture's decimal
                // separator, so 1536 becomes "1.5 KB" or "1,5 KB".
                return unit == 0 ? size + " bytes" : value.ToString("0.##") + " " + units[unit];
            }

            // The function writes into the 50-character buffer. Only a positive return is taken as
            // success; otherwise the result is an empty string.
            if (StrFormatByteSize(size, buffer, 50) > 0)
            {
                sizeString = buffer.ToString();
            }
            return sizeString;
        }


        /// <summary>
        /// Reached only when OSDetails.IsWindows is true, so Shlwapi is never loaded on other
        /// systems.
        /// </summary>
        [DllImport("Shlwapi.dll", CharSet = CharSet.Auto)]
        private static extern long StrFormatByteSize(long fileSize, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder buffer, int bufferSize);

        /// <summary>
        /// Copies the path into unmanaged UTF-16 memory and passes it to the shell change
        /// notification with the SHCNF_PATHW flag.
        /// </summary>
        public static void UpdateExplorerObject(String path)
        {
            IntPtr ptr = Marshal.StringToHGlobalUni(path);
            Imports.SHChangeNotify(Imports.HChangeNotifyEventID.SHCNE_UPDATEITEM, Imports.HChangeNotifyFlags.SHCNF_IDLIST | Imports.HChangeNotifyFlags.SHCNF_FLUSHNOWAIT | Imports.HChangeNotifyFlags.SHCNF_PATHW, ptr, IntPtr.Zero);
            // The unmanaged copy must stay allocated until SHChangeNotify returns, and is freed
            // only after that.
            Marshal.FreeHGlobal(ptr);
        }

        /// <summary>
        /// Example with SyncRoot "/home/u/Drive": "/home/u/Drive/docs/a.txt" gives "/docs/a.txt",
        /// and the root itself gives "/". With a drive letter, "X:\docs\a.txt" gives "/docs/a.txt",
        /// or "/X/docs/a.txt" when withRoot is true. "X:\" gives "/", or "/X/" when withRoot is
        /// true.
        /// </summary>
        public static string GenerateRemotePathOptionallyWithRoot(string localPath, bool withRoot)
        {
            char sep = Path.DirectorySeparatorChar;
            // Appending the separator to both sides keeps a sibling such as "/home/u/Drive2" from
            // matching the root "/home/u/Drive". When withRoot is true this branch is skipped, and
            // the drive-letter logic runs instead.
            if (!withRoot && SyncRoot != null && (localPath + sep).StartsWith(SyncRoot + sep))
            {
                // Under a sync root that is a folder: the root maps to "/", as "X:\" does.
                return "/" + localPath.Substring(SyncRoot.Length).TrimStart(sep).Replace(sep, '/');
            }
            // A bare "X:" is only 2 characters long, so it throws here.
            if (localPath.Length < 3)
                throw new ArgumentException("localPath");

            StringBuilder path = new StringBuilder();
            path.Append('/');
            // Takes the first character, the drive letter, for the "/X" prefix; the prefix is used
            // only when withRoot is true.
            path.Append(localPath[0]);

            String pathWithoutRoot = localPath;

            // add a dir if it has drive on start to not loose it
            int position = pathWithoutRoot.IndexOf(':');
            // Only a colon after the first character is stripped. A path with no colon keeps its
            // whole text, and a leading colon stays in place.
            if (position > 0)
            {
                pathWithoutRoot = pathWithoutRoot.Substring(position + 1);
            }

            // Only backslashes are converted; forward slashes pass through unchanged.
            pathWithoutRoot = pathWithoutRoot.Replace("\\", "/");

            return (withRoot ? path.ToString() + pathWithoutRoot : pathWithoutRoot);
        }

        /// <summary>
        /// ("docs", "/") gives "/docs", and ("b", "/a") gives "/a/b". A folder name of "/" returns
        /// "/" whatever the path, and in every other case folderPath must be non-null.
        /// </summary>
        public static string GetFolderPath(string folderName, string folderPath)
        {
            string folder;

            if (folderName == "/")
            {
                folder = folderName;
            }
            else
            {
                folder = folderPath + (folderPath.EndsWith("/") ? "" : "/") + folderName;
            }
            return folder;
        }
    }
    #endregion

}

namespace Domain.DataModel
{
    /// <summary>
    /// SetLinks takes an array of the Link type from the REST model, while Links holds LinkEntity
    /// items. VaultPath has a getter only.
    /// </summary>
    public interface VaultEntity
    {
        string VaultPath { get; }

        void SetLinks(Link[] links);

        List<LinkEntity> Links { get; set; }
    }

    /// <summary>
    /// The properties mirror the links table columns in DBConstants, from parent and parent_type
    /// through checksum.
    /// </summary>
    public interface LinkEntity
    {
        long Parent { get; set; }

        long ParentType { get; set; }

        string Rel { get; set; }

        string Href { get; set; }

        string Range { get; set; }

        long Length { get; set; }

        string Checksum { get; set; }
    }
}
