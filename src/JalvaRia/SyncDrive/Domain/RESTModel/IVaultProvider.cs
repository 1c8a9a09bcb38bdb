using System.IO;

namespace JalvaRia.SyncDrive.Domain.RESTModel
{
    /// <summary>
    /// This delegate is triggered whenever IVaultProvider's authentication 
    /// changes (most likely when upload/download is interrupted and new,
    /// updated authentication token is needed to resume upload/download.
    /// </summary>
    public delegate void AuthChangeHandler();

    /// <summary>
    /// Service abstraction for Vault REST operations.
    /// </summary>
    public interface IVaultProvider
    {
        /// <summary>
        /// Reference to active user object
        /// </summary>
        VaultUser User { get; }

        /// <summary>
        /// Gets or sets the cookie that identifies this service instance
        /// </summary>
        string Cookie { get; set; }

        /// <summary>
        /// Upload/Download chunk size (in bytes)
        /// </summary>
        uint ChunkSize { get; }

        /// <summary>
        /// The size (file length) threshold where client needs to start
        /// download/uploading in chunks (a file less than this threshold
        /// can be handled as whole without chunking).
        /// </summary>
        uint ChunkThreshold { get; }

        /// <summary>
        /// Triggered when authentication details has changed (e.g. auth token
        /// need to be updated)
        /// </summary>
        event AuthChangeHandler OnAuthChange;

        /// <summary>
        /// Calculate hash to see if a file has changed or if update is needed
        /// </summary>
        /// <param name="filename">Full path of the file to get hash on</param>
        /// <returns>Checksum of the file</returns>
        string CalculateChecksum(string filename);

        /// <summary>
        /// Gets user profile information (including account name, notification method,
        /// name, etc) for given account name.
        /// </summary>
        /// <param name="accountName"> The account name to retrieve profile information for.</param>
        /// <returns> The user profile</returns>
        VaultUser GetUserProfile(string accountName);

        /// <summary>
        /// Creates folder under parent path 
        /// </summary>
        /// <param name="userUid">User's unique id</param>
        /// <param name="repositoryname">Repository name (default = "main")</param>
        /// <param name="folderPath">Parent path (use '/' to create folder at root)</param>
        /// <param name="folderName">The name of the new folder</param>
        /// <returns>The folder object that represents the newly created folder</returns>
        VaultFolder CreateFolder(string userUid, string repositoryname, string folderPath, string folderName);

        /// <summary>
        /// Gets the metadata of a file
        /// </summary>
        /// <param name="userUid">User's Uid</param>
        /// <param name="repositoryname">Repository name (default = "main")</param>
        /// <param name="filePath">Path of the file </param>
        /// <param name="fileName">Name of the file</param>
        /// <param name="showdeleted">Whether deleted files are included</param>
        /// <return>The file metadata</return>
        VaultFile GetFileMetadata(string userUid, string repositoryname, string filePath, string fileName, bool showdeleted);

        /// <summary>
        /// Rename a file
        /// </summary>
        /// <param name="userUid">User's Uid</param>
        /// <param name="repositoryname">Repository name (default = "main")</param>
        /// <param name="folder">The path of the folder containing this file</param>
        /// <param name="origName">Original name of the file</param>
        /// <param name="newName">New name for the file</param>
        VaultFile RenameFile(string userUid, string repositoryname, string folder, string origName, string newName);

        void DeleteFile(string userUid, string repositoryname, string filePath, string fileName, bool permanently);

        void DeleteFolder(string userUid, string repositoryname, string path, bool permanently);

        /// <summary>
        /// Rename an existing folder
        /// </summary>
        /// <param name="userUid">User's Uid</param>
        /// <param name="repositoryname">Repository name (default = "main")</param>
        /// <param name="origName">Orginal full path (including folder name) of the folder to rename</param>
        /// <param name="newName">New path (including folder name) of folder</param>
        VaultFolder RenameFolder(string userUid, string repositoryname, string origName, string newName);

        /// <summary>
        /// Creates the repository provided it doesnt exist
        /// </summary>
        /// <param name="lcid">User's Uid</param>
        /// <param name="name">Repository name (default = "main")</param> 
        Repository CreateRepository(string lcid, string name);

        /// <summary>
        /// Gets the Repository specified
        /// </summary>
        /// <param name="userUid">User's Uid</param>
        /// <param name="repositoryname">Repository name (default = "main")</param> 
        Repository GetRepository(string userUid, string repositoryname);

        VaultFolder GetFolder(string userUid, string repositoryname, string path, string sort, string version);

        /// <summary>
        /// Get Usage information (current usage and allowed usage), which is updated after
        /// each upload/download operation.  Use TestAuth argument to force client to
        /// download usage details (note: this can be costly to do so often)
        /// </summary>
        /// <param name="testAuth"> Use True to force client to re-authenticate and download
        /// appropriate usage information. </param>
        /// <returns>Usage object or null</returns>
        Usage GetUsage(string lcid, bool testAuth);


        /// <summary>
        /// Upload file to server vault.  The service is responsible
        /// for resuming upload (if interruptions arise).
        /// </summary>
        /// <param name="userUid">User's Uid</param>
        /// <param name="repositoryname">Repository name (default = "main")</param> 
        /// <param name="remoteFilename">File name to be created on the vault</param>
        /// <param name="remoteFilepath">File path where the new file should be created</param>
        /// <param name="localFilePath">Full path of the local file to upload on the disk; 
        /// null if you wish to uploa h arbitrary content</param>
        /// <param name="doCompress">Yes if uploading this file should be compressed (gzip)</param>
        /// <param name="content">The data to be uploaded (file content).  Valid only when localFileName
        /// parameter is null;</param>
        /// <returns></returns>
        /// 
        /// <remarks>
        /// This call is used in multi-threaded client app.  The caller is responsible for passing user id.
        /// </remarks>
        FilesCollection CreateFile(string userUid, string repositoryname, string remoteFilename, string remoteFilepath, string localFilePath, bool doCompress, string content);

        /// <summary>
        /// Overloaded method used for chunked creation of a file.
        /// <remarks>Do NOT use FilesCollection object for chunked creation</remarks>
        /// </summary>
        /// <param name="userUid">User's Uid</param>
        /// <param name="repositoryname">Repository name (default = "main")</param> 
        /// <param name="remoteFilename">File name to be created on the vault</param>
        /// <param name="remoteFilepath">File path where the new file should be created</param>
        /// <param name="localFilePath">Full path of the local file to upload on the disk; 
        /// null if you wish to uploa h arbitrary content</param>
        /// <param name="doCompress">Yes if uploading this file should be compressed (gzip)</param>
        /// <param name="content">The data to be uploaded (file content).  Valid only when localFileName
        /// parameter is null;</param>
        /// <param name="callback">Caller needs to supply a callback handler that will be invoked
        /// every so often (batch) to keep track of the progress of the upload.
        /// Callbacks are executed on the caller thread.
        /// </param>
        /// <returns></returns>
        /// 
        /// <remarks>
        /// This call is used in multi-threaded client app.  The caller is responsible for passing user id.
        /// </remarks>
        object CreateFileChunked(string userUid, string repositoryname, string remoteFilename, string remoteFilepath, string localFilePath, bool doCompress, string content, JalvaRia.Common.IAsyncCallBack callback);

        /// <summary>
        /// Opens a read-only stream for a URI that refers to a file on the vault
        /// </summary>
        /// <param name="userUid">User's Uid</param>
        /// <param name="repositoryname">Repository name (default = "main")</param>
        /// <param name="remoteFilePath">Path of the remote file</param>
        /// <param name="remoteFileName">File Name of the remote file</param>
        /// <param name="version">for backward compatability</param>
        /// <param name="doCompressed">stream should be gz compressed or not</param>
        /// <returns>Stream object for reading the downloaded file stream</returns>
        Stream DownloadFile(string userUid, string repositoryname, string remoteFilePath, string remoteFileName, string version, bool doCompressed);

        /// <summary>
        /// Close any open stream references that may have been opened by the this service
        /// instance.
        /// </summary>
        void CloseActiveStreams();
   
        /// <summary>
        /// Frees up any resources (e.g. caller can cleanly close)
        /// </summary>
        void Close();

        /// <summary>
        /// Get users Repository details
        /// </summary>
        /// <param name="userUid">User's Uid</param>
        /// <returns>Repo details</returns>
        RepositoryCollection GetRepositories(string userUid);

        /// <summary>
        /// Returns the attributes encoded
        /// </summary>
        /// <param name="fAttr">Describes the FileAttributes</param>
        /// <return>Returns attributes</return>
        string EncodeAttributes(FileAttributes fAttr);

        /// <summary>
        /// Retrieves information regarding a specific asynchronous transaction
        /// </summary>
        /// <param name="userUid">authenticated user's id</param>
        /// <param name="uid">uid for a specific action</param>
        Job GetJob(string userUid, string uid);

        /// <summary>
        /// Used only in testing.
        /// 
        /// Get VaultUser object populated with user info from given accountName.
        /// </summary>
        VaultUser TESTGetUserDetails(string accountName);

        /// <summary>
        /// Used only in testing.
        /// 
        /// Authenticates the given account with the given password.
        /// </summary>
        Common.UserAuth TESTAuthenticateUser(string accountName, string password);
    }
}
