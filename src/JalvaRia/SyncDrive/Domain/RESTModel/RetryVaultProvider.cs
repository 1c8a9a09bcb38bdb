/*
 * Wraps another vault provider in the stacked-provider chain. For every method declared here it
 * passes the same arguments straight to UnderlyingVaultProvider and returns that result unchanged.
 * It keeps no state of its own and catches nothing, so exceptions from the wrapped provider reach
 * the caller as thrown. Behaviour seen through this class is therefore exactly that of the
 * provider given to its constructor.
 */
using System;
using System.IO;
using JalvaRia;
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Domain.RESTModel
{
    /// <summary>
    /// Each override keeps the base signature and delegates one-to-one, so editing a method here
    /// changes behaviour only for callers that reach the wrapped provider through this class.
    /// </summary>
    public class RetryVaultProvider : BaseStackedVaultProvider
    {
        /// <summary>
        /// Nothing is stored here; the provider goes to the base constructor, and every method
        /// below reaches it through the base's UnderlyingVaultProvider.
        /// </summary>
        public RetryVaultProvider(IVaultProvider vaultProvider) : base(vaultProvider)
        {
        }

        /// <summary>
        /// Calls that take no user or repository, such as CalculateChecksum and EncodeAttributes,
        /// are delegated too, so their results match the wrapped provider exactly.
        /// </summary>
        public override string CalculateChecksum(string filename)
        {
            return UnderlyingVaultProvider.CalculateChecksum(filename);
        }
        public override VaultUser GetUserProfile(string accountName)
        {
            return UnderlyingVaultProvider.GetUserProfile(accountName);
        }
        public override VaultFolder RenameFolder(string userUid, string repositoryname, string origName, string newName)
        {
            return UnderlyingVaultProvider.RenameFolder(userUid, repositoryname, origName, newName);
        }
        public override VaultFile RenameFile(string userUid, string repositoryname, string folder, string origName, string newName)
        {
            return UnderlyingVaultProvider.RenameFile(userUid, repositoryname, folder, origName, newName);
        }
        /// <summary>
        /// Void operations such as DeleteFolder and DeleteFile report failure only through
        /// exceptions from the wrapped provider, which pass through here untouched.
        /// </summary>
        public override void DeleteFolder(string userUid, string repositoryname, string path, bool permanently)
        {
            UnderlyingVaultProvider.DeleteFolder(userUid, repositoryname, path, permanently);

        }
        public override void DeleteFile(string userUid, string repositoryname, string filePath, string fileName, bool permanently)
        {
            UnderlyingVaultProvider.DeleteFile(userUid, repositoryname, filePath, fileName, permanently);
        }
        /// <summary>
        /// CloseActiveStreams and Close are forwarded as well, so closing this wrapper closes the
        /// wrapped provider.
        /// </summary>
        public override void CloseActiveStreams()
        {
            UnderlyingVaultProvider.CloseActiveStreams();
        }
        public override Usage GetUsage(string lcid, bool testAuth)
        {
            return UnderlyingVaultProvider.GetUsage(lcid, testAuth);
        }
        public override string EncodeAttributes(FileAttributes fAttr)
        {
            return UnderlyingVaultProvider.EncodeAttributes(fAttr);

        }
        public override VaultFolder CreateFolder(string userUid, string repositoryname, string folderPath, string folderName)
        {
            return UnderlyingVaultProvider.CreateFolder(userUid, repositoryname, folderPath, folderName);
        }

        /// <summary>
        /// The callback object is passed along as is, so any calls made on it come from the
        /// underlying provider, and the returned Object is whatever that provider produces.
        /// </summary>
        public override Object CreateFileChunked(string userUid, string repositoryname, string remoteFilename, string remoteFilepath, string localFilePath, bool doCompress, string content, JalvaRia.Common.IAsyncCallBack callback)
        {
            return UnderlyingVaultProvider.CreateFileChunked(userUid, repositoryname, remoteFilename, remoteFilepath,
                        localFilePath, doCompress, content, callback);
        }
        public override VaultFile GetFileMetadata(string userUid, string repositoryname, string filePath, string fileName, bool showdeleted)
        {
            return UnderlyingVaultProvider.GetFileMetadata(userUid, repositoryname, filePath, fileName, showdeleted);
        }
        public override Repository GetRepository(string userUid, string repositoryname)
        {
            return UnderlyingVaultProvider.GetRepository(userUid, repositoryname);
        }
        public override VaultFolder GetFolder(string userUid, string repositoryname, string path, string sort, string version)
        {
            return UnderlyingVaultProvider.GetFolder(userUid, repositoryname, path, sort, version);
        }
        /// <summary>
        /// Returns the underlying provider's Stream object itself; this wrapper neither buffers it
        /// nor disposes it.
        /// </summary>
        public override Stream DownloadFile(string userUid, string repositoryname, string remoteFilePath, string remoteFileName, string version, bool doCompressed)
        {
            return UnderlyingVaultProvider.DownloadFile(userUid, repositoryname, remoteFilePath, remoteFileName, version, doCompressed);

        }
        /// <summary>
        /// Unlike CreateFileChunked, this returns a FilesCollection, the files wrapper defined with
        /// the REST models.
        /// </summary>
        public override FilesCollection CreateFile(string userUid, string repositoryname, string remoteFilename, string remoteFilepath, string localFilePath, bool doCompress, string content)
        {
            return UnderlyingVaultProvider.CreateFile(userUid, repositoryname, remoteFilename, remoteFilepath, localFilePath, doCompress, content);
        }
        public override void Close()
        {
            UnderlyingVaultProvider.Close();
        }
        public override RepositoryCollection GetRepositories(string userUid)
        {
            return UnderlyingVaultProvider.GetRepositories(userUid);
        }
        public override Repository CreateRepository(string userUid, string repositoryname)
        {
            return UnderlyingVaultProvider.CreateRepository(userUid, repositoryname);
        }
        public override Job GetJob(string userUid, string uid)
        {
            return UnderlyingVaultProvider.GetJob(userUid, uid);
        }
        /// <summary>
        /// TESTGetUserDetails and TESTAuthenticateUser hand the account name and password straight
        /// through without reading them.
        /// </summary>
        public override VaultUser TESTGetUserDetails(string accountName)
        {
            return UnderlyingVaultProvider.TESTGetUserDetails(accountName);
        }

        public override UserAuth TESTAuthenticateUser(string accountName, string password)
        {
            return UnderlyingVaultProvider.TESTAuthenticateUser(accountName, password);
        }

    }
}
