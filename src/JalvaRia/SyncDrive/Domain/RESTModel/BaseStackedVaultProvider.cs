/*
 * A base for providers that wrap another IVaultProvider and pass work down to it. The wrapped
 * provider is fixed at construction, and its auth-change events are re-raised to this object's own
 * subscribers. Cookie, User, ChunkSize and ChunkThreshold read from or write to the wrapped
 * provider. Every other operation is abstract, so each subclass decides whether to forward it,
 * change it or replace it.
 */
using System.IO;
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Domain.RESTModel
{
	public abstract class BaseStackedVaultProvider : IVaultProvider
	{
		#region Underlying provider

		/// <summary>
		/// Set once in the constructor; the private setter keeps callers from swapping the wrapped
		/// provider afterwards.
		/// </summary>
		public IVaultProvider UnderlyingVaultProvider { get; private set; }
		public event AuthChangeHandler OnAuthChange;

		/// <summary>
		/// A null provider fails on the subscription below with a NullReferenceException, after the
		/// property has already been set. The wrapped provider's event keeps a reference to this
		/// wrapper, because the handler is never removed.
		/// </summary>
		public BaseStackedVaultProvider(IVaultProvider vaultProvider)
		{
			UnderlyingVaultProvider = vaultProvider;
			vaultProvider.OnAuthChange += LocalOnAuthChange;
		}

		void LocalOnAuthChange()
		{
			// The null check covers the case where nothing has subscribed, since invoking a null
			// delegate would throw.
			if (OnAuthChange != null) OnAuthChange();
		}

		#endregion
		#region IVaultProvider
		#region Implement if you're a stacked provider

		/// <summary>
		/// Virtual, so a subclass can intercept the cookie; by default both get and set reach the
		/// wrapped provider.
		/// </summary>
		public virtual string Cookie 
		{
			get { return UnderlyingVaultProvider.Cookie; }
			set { UnderlyingVaultProvider.Cookie = value; }
		}

		/// <summary>
		/// Not virtual, so a subclass cannot change which user is reported.
		/// </summary>
		public VaultUser User
		{
			get { return UnderlyingVaultProvider.User; }
		}

		public virtual uint ChunkSize
		{
			get { return UnderlyingVaultProvider.ChunkSize; }
		}

		public virtual uint ChunkThreshold
		{
			get { return UnderlyingVaultProvider.ChunkThreshold; }
		}
		#endregion
		#region Implement yourself
		/// <summary>
		/// Declared abstract, so every concrete subclass must supply these, including any that only
		/// forward to UnderlyingVaultProvider.
		/// </summary>
		public abstract string CalculateChecksum(string filename);
		public abstract VaultUser GetUserProfile(string accountName);
		public abstract VaultFolder RenameFolder(string userUid, string repositoryname, string origName, string newName);
		public abstract VaultFile RenameFile(string userUid, string repositoryname, string folder, string origName, string newName);
		public abstract void DeleteFolder(string userUid, string repositoryname, string path, bool permanently);
		public abstract void DeleteFile(string userUid, string repositoryname, string filePath, string fileName, bool permanently);
		public abstract void CloseActiveStreams();
		public abstract Usage GetUsage(string lcid, bool testAuth);
		public abstract string EncodeAttributes(FileAttributes fAttr);
		public abstract VaultFolder CreateFolder(string userUid, string repositoryname, string folderPath, string folderName);
		public abstract object CreateFileChunked(string userUid, string repositoryname, string remoteFilename, string remoteFilepath, string localFilePath, bool doCompress, string content, IAsyncCallBack callback);
		public abstract VaultFile GetFileMetadata(string userUid, string repositoryname, string filePath, string fileName, bool showdeleted);
		public abstract Repository GetRepository(string userUid, string repositoryname);
		public abstract VaultFolder GetFolder(string userUid, string repositoryname, string path, string sort, string version);
		public abstract System.IO.Stream DownloadFile(string userUid, string repositoryname, string remoteFilePath, string remoteFileName, string version, bool doCompressed);
		public abstract FilesCollection CreateFile(string userUid, string repositoryname, string remoteFilename, string remoteFilepath, string localFilePath, bool doCompress, string content);
		public abstract void Close();
		public abstract RepositoryCollection GetRepositories(string userUid);
		public abstract Repository CreateRepository(string userUid, string repositoryname);
		public abstract Job GetJob(string userUid, string uid);
		public abstract VaultUser TESTGetUserDetails(string accountName);
		public abstract UserAuth TESTAuthenticateUser(string accountName, string password);
		#endregion
		#endregion
	}
}
