/*
 * Wraps another IVaultProvider, forwards each vault operation to it unchanged, and writes one
 * debug log line per call showing the arguments and a text rendering of the result. Most methods
 * first reject null or empty string arguments with ArgumentNullException, so the inner provider is
 * never reached with them. They then call UnderlyingVaultProvider, log, and return the inner
 * result untouched. The log line is written only after the inner call returns, so a call that
 * throws leaves no line from this class. The private ...ToStr helpers turn result objects into
 * text, printing "<NULL>" for null objects or null or empty strings instead of dereferencing them.
 */
using System;
using System.Text;

using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Domain.RESTModel
{
	/// <summary>
	/// Passes each call to the next IVaultProvider in the chain, then logs it using the Log.LogDebug0 method.
	/// </summary>
	public class LoggingVaultProvider : BaseStackedVaultProvider
	{
		#region ------------- Constructors --------------

		/// <summary>
		/// The wrapped provider goes to the base constructor, and every member below reaches it
		/// through UnderlyingVaultProvider.
		/// </summary>
		public LoggingVaultProvider(IVaultProvider vaultProvider) : base(vaultProvider)
		{
		}

		#endregion
		#region ------------- Properties --------------

		/// <summary>
		/// Only whether a cookie is present is ever logged, not its value: null or empty prints
		/// "&lt;NULL&gt;", anything else prints "&lt;hidden&gt;".
		/// </summary>
		public override string Cookie
		{
			get
			{
				string result = UnderlyingVaultProvider.Cookie;
				Log.LogDebug0("LoggingVaultProvider.Cookie.get returning " + (string.IsNullOrEmpty(result) ? "<NULL>" : "<hidden>"));
				return result;
			}
			set
			{
				// The inner provider is updated before the log line is written, so a logged set
				// has already taken effect there.
				UnderlyingVaultProvider.Cookie = value;
				Log.LogDebug0("LoggingVaultProvider.Cookie.set sets value to " + (string.IsNullOrEmpty(value) ? "<NULL>" : "<hidden>"));
			}
		}

		/// <summary>
		/// ChunkSize and ChunkThreshold are read-only pass-throughs. The number is read from the
		/// inner provider on each access and logged in decimal.
		/// </summary>
		public override uint ChunkSize
		{
			get
			{
				uint result = UnderlyingVaultProvider.ChunkSize;
				Log.LogDebug0("LoggingVaultProvider.ChunkSize returning " + result.ToString( ));
				return result;
			}
		}

		public override uint ChunkThreshold
		{
			get
			{
				uint result = UnderlyingVaultProvider.ChunkThreshold;
				Log.LogDebug0("LoggingVaultProvider.ChunkThreshold returning " + result.ToString( ));
				return result;
			}
		}

		#endregion
		#region ------------- Methods --------------
		
		/// <summary>
		/// An empty filename is refused just like null, so the inner provider never receives "".
		/// The computed checksum is logged in plain text next to the filename.
		/// </summary>
		public override string CalculateChecksum(string filename)
		{
			if(string.IsNullOrEmpty(filename)) throw new ArgumentNullException("filename");

			string result = UnderlyingVaultProvider.CalculateChecksum(filename);
			Log.LogDebug0("LoggingVaultProvider.CalculateChecksum(filename=" + filename + ") returning " + result);
			return result;
		}

		/// <summary>
		/// The whole profile is logged through VaultUserToStr, including email and phone when they
		/// are set.
		/// </summary>
		public override VaultUser GetUserProfile(string accountName)
		{
			if(string.IsNullOrEmpty(accountName)) throw new ArgumentNullException("accountName"); 
			
			VaultUser result = UnderlyingVaultProvider.GetUserProfile(accountName);
			Log.LogDebug0("LoggingVaultProvider.GetUserProfile(" + accountName + ") returning " + VaultUserToStr(result));

			return result;
		}

		/// <summary>
		/// The checks run in argument order, so when several names are missing, the exception names
		/// the first one, userUid before repositoryname and so on.
		/// </summary>
		public override VaultFolder RenameFolder(string userUid, string repositoryname, string origName, string newName)
		{
			if (string.IsNullOrEmpty(userUid)) throw new ArgumentNullException("userUid");
			if (string.IsNullOrEmpty(repositoryname)) throw new ArgumentNullException("repositoryname");
			if (string.IsNullOrEmpty(origName)) throw new ArgumentNullException("origName");
			if (string.IsNullOrEmpty(newName)) throw new ArgumentNullException("newName");

			VaultFolder result = UnderlyingVaultProvider.RenameFolder(userUid, repositoryname, origName, newName);
			Log.LogDebug0("LoggingVaultProvider.RenameFolder(userUid=" + userUid + 
				", repositoryname=" + repositoryname + ", origName=" + origName + ", newName=" + newName + ") returning " + FolderToStr(result));

			return result;
		}

		/// <summary>
		/// folder is required here as well as both names. The returned file is logged in full
		/// through FileToStr, including its change list and custom attributes.
		/// </summary>
		public override VaultFile RenameFile(string userUid, string repositoryname, string folder, string origName, string newName)
		{
			if (string.IsNullOrEmpty(userUid)) throw new ArgumentNullException("userUid");
			if (string.IsNullOrEmpty(repositoryname)) throw new ArgumentNullException("repositoryname");
			if (string.IsNullOrEmpty(folder)) throw new ArgumentNullException("folder"); 
			if (string.IsNullOrEmpty(origName)) throw new ArgumentNullException("origName");
			if (string.IsNullOrEmpty(newName)) throw new ArgumentNullException("newName");
			
			VaultFile result = UnderlyingVaultProvider.RenameFile(userUid, repositoryname, folder, origName, newName);
			Log.LogDebug0("LoggingVaultProvider.RenameFile(userUid=" + userUid + ", repositoryname=" + repositoryname + ", folder=" + 
				folder + ", origName=" + origName + ", newName=" + newName + ") returning " + FileToStr(result));

			return result;
		}

		/// <summary>
		/// This returns nothing, so the log only records that the call came back without throwing.
		/// permanently is a bool, so it needs no check and is logged as True or False.
		/// </summary>
		public override void DeleteFolder(string userUid, string repositoryname, string path, bool permanently)
		{
			if (string.IsNullOrEmpty(userUid)) throw new ArgumentNullException("userUid");
			if (string.IsNullOrEmpty(repositoryname)) throw new ArgumentNullException("repositoryname");
			if (string.IsNullOrEmpty(path)) throw new ArgumentNullException("path");

			UnderlyingVaultProvider.DeleteFolder(userUid, repositoryname, path, permanently);
			Log.LogDebug0("LoggingVaultProvider.DeleteFolder(userUid=" + userUid + ", repositoryname = " + repositoryname + "path = " + path + ", permanently=" +
				permanently.ToString( ) + ") called");
		}

		/// <summary>
		/// Same pattern as DeleteFolder. Both the containing path and the file name must be
		/// non-empty before the delete is forwarded.
		/// </summary>
		public override void DeleteFile(string userUid, string repositoryname, string filePath, string fileName, bool permanently)
		{
			if (string.IsNullOrEmpty(userUid)) throw new ArgumentNullException("userUid");
			if (string.IsNullOrEmpty(repositoryname)) throw new ArgumentNullException("repositoryname");
			if (string.IsNullOrEmpty(filePath)) throw new ArgumentNullException("filePath");
			if (string.IsNullOrEmpty(fileName)) throw new ArgumentNullException("fileName");

			UnderlyingVaultProvider.DeleteFile(userUid, repositoryname, filePath, fileName, permanently);
			Log.LogDebug0("LoggingVaultProvider.DeleteFile(userUid=" + userUid + ", repositoryname=" + repositoryname + "filePath=" + filePath +
				", fileName=" + fileName + ", permanently=" + permanently.ToString( ) + ") called");
		}

		/// <summary>
		/// This takes no arguments, so nothing is checked before the call is forwarded.
		/// </summary>
		public override void CloseActiveStreams()
		{
			UnderlyingVaultProvider.CloseActiveStreams();
			Log.LogDebug0("LoggingVaultProvider.CloseActiveStreams() called");
		}

		/// <summary>
		/// lcid is required but left out of the log line. A null Usage logs "&lt;NULL&gt;" rather
		/// than reading allowed and total from it.
		/// </summary>
		public override Usage GetUsage(string lcid, bool testAuth)
		{
			if(string.IsNullOrEmpty(lcid)) throw new ArgumentNullException("lcid");

			Usage result = UnderlyingVaultProvider.GetUsage(lcid, testAuth);
			Log.LogDebug0("LoggingVaultProvider.GetUsage() returning " + (result == null ? "<NULL>" : "Usage(allowed=" + result.allowed.ToString() + ", total=" + result.total.ToString() + ")"));

			return result;
		}

		/// <summary>
		/// The attributes come from the caller, so no argument check is needed. For a combined
		/// value such as ReadOnly|Hidden, the flags enum's ToString prints "ReadOnly, Hidden".
		/// </summary>
		public override string EncodeAttributes(System.IO.FileAttributes fAttr)
		{
			string result = UnderlyingVaultProvider.EncodeAttributes(fAttr);
			Log.LogDebug0("LoggingVaultProvider.EncodeAttributes(fAttr=" + fAttr.ToString( ) + ") returning " + result.ToString());

			return result;
		}

		/// <summary>
		/// All four arguments are checked, but only the resulting folder appears in the log, not
		/// the arguments.
		/// </summary>
		public override VaultFolder CreateFolder(string userUid, string repositoryname, string folderPath, string folderName)
		{
			if (string.IsNullOrEmpty(userUid)) throw new ArgumentNullException("userUid");
			if (string.IsNullOrEmpty(repositoryname)) throw new ArgumentNullException("repositoryname");
			if (string.IsNullOrEmpty(folderPath)) throw new ArgumentNullException("folderPath");
			if (string.IsNullOrEmpty(folderName)) throw new ArgumentNullException("folderName");

			VaultFolder result = UnderlyingVaultProvider.CreateFolder(userUid, repositoryname, folderPath, folderName);
			Log.LogDebug0("LoggingVaultProvider.CreateFolder( ) returning " + FolderToStr(result));
			return result;
		}

		/// <summary>
		/// content and callback are neither checked nor logged; they appear as "..,..". The result
		/// is an untyped object, so the log says only "returning an object", whatever the inner
		/// provider gave back, null included.
		/// </summary>
		public override object CreateFileChunked(string userUid, string repositoryname, string remoteFilename, string remoteFilepath,
			string localFilePath, bool doCompress, string content, IAsyncCallBack callback)
		{
			if (string.IsNullOrEmpty(userUid)) throw new ArgumentNullException("userUid");
			if (string.IsNullOrEmpty(repositoryname)) throw new ArgumentNullException("repositoryname");
			if (string.IsNullOrEmpty(remoteFilename)) throw new ArgumentNullException("remoteFilename");
			if (string.IsNullOrEmpty(remoteFilepath)) throw new ArgumentNullException("remoteFilepath");
			if (string.IsNullOrEmpty(localFilePath)) throw new ArgumentNullException("localFilePath");

			object result = UnderlyingVaultProvider.CreateFileChunked(userUid, repositoryname, remoteFilename, remoteFilepath, 
				localFilePath, doCompress, content, callback);
			Log.LogDebug0("LoggingVaultProvider.CreateFileChunked(userUid=" + userUid + ", repositoryname=" + repositoryname + 
				", remoteFilename=" + remoteFilename + ", remoteFilename=" + remoteFilename + ", remoteFilepath=" + remoteFilepath +
				", localFilePath=" + localFilePath + ", doCompress=" + doCompress.ToString( ) + ",..,..) returning an object");
			return result;
		}

		/// <summary>
		/// showdeleted is passed through but not logged, and fileName is checked but does not
		/// appear in the log line.
		/// </summary>
		public override VaultFile GetFileMetadata(string userUid, string repositoryname, string filePath, string fileName,
			bool showdeleted)
		{
			if (string.IsNullOrEmpty(userUid)) throw new ArgumentNullException("userUid");
			if (string.IsNullOrEmpty(repositoryname)) throw new ArgumentNullException("repositoryname");
			if (string.IsNullOrEmpty(filePath)) throw new ArgumentNullException("filePath");
			if (string.IsNullOrEmpty(fileName)) throw new ArgumentNullException("fileName");

			VaultFile result = UnderlyingVaultProvider.GetFileMetadata(userUid, repositoryname, filePath, fileName, showdeleted);
			Log.LogDebug0("LoggingVaultProvider.GetFileMetadata(userUid=" + userUid + ", repositoryname=" + repositoryname + ", filePath=" + 
				filePath + ") returning " + FileToStr(result));

			return result;
		}

		/// <summary>
		/// The repository comes back as whatever the inner provider returned. RepositoryToStr
		/// prints "&lt;NULL&gt;" for a missing one.
		/// </summary>
		public override Repository GetRepository(string userUid, string repositoryname)
		{
			if (string.IsNullOrEmpty(userUid)) throw new ArgumentNullException("userUid");
			if (string.IsNullOrEmpty(repositoryname)) throw new ArgumentNullException("repositoryname");

			Repository result = UnderlyingVaultProvider.GetRepository(userUid, repositoryname);
			Log.LogDebug0("LoggingVaultProvider.GetRepository(userUid=" + userUid + ", repositoryname=" + repositoryname + ") returning " +
				RepositoryToStr(result));

			return result;
		}

		/// <summary>
		/// sort and version are the only optional arguments here. They may be null or empty, go
		/// through as given, and log as "&lt;NULL&gt;" in that case.
		/// </summary>
		public override VaultFolder GetFolder(string userUid, string repositoryname, string path, string sort, string version)
		{
			if (string.IsNullOrEmpty(userUid)) throw new ArgumentNullException("userUid");
			if (string.IsNullOrEmpty(repositoryname)) throw new ArgumentNullException("repositoryname");
			if (string.IsNullOrEmpty(path)) throw new ArgumentNullException("path");

			VaultFolder result = UnderlyingVaultProvider.GetFolder(userUid, repositoryname, path, sort, version);
			Log.LogDebug0("LoggingVaultProvider.GetFolder(userUid=" + userUid + ", repositoryname=" + repositoryname + ", path=" + path +
				", sort=" + (string.IsNullOrEmpty(sort) ? "<NULL>" : sort) + ", version=" + (string.IsNullOrEmpty(version) ? "<NULL>" : version) +
				") returning " + FolderToStr(result));

			return result;
		}

		/// <summary>
		/// version is optional. The returned stream is neither read nor closed here. Its ToString
		/// is logged, which prints the type name for stream types that don't override it.
		/// </summary>
		public override System.IO.Stream DownloadFile(string userUid, string repositoryname, string remoteFilePath, string remoteFileName,
			string version, bool doCompressed)
		{
			if (string.IsNullOrEmpty(userUid)) throw new ArgumentNullException("userUid");
			if (string.IsNullOrEmpty(repositoryname)) throw new ArgumentNullException("repositoryname");
			if (string.IsNullOrEmpty(remoteFilePath)) throw new ArgumentNullException("remoteFilePath");
			if (string.IsNullOrEmpty(remoteFileName)) throw new ArgumentNullException("remoteFileName");

			System.IO.Stream result = UnderlyingVaultProvider.DownloadFile(userUid, repositoryname, remoteFilePath, remoteFileName,
				version, doCompressed);
			Log.LogDebug0("LoggingVaultProvider.DownloadFile(userUid=" + userUid + ", repositoryname=" + repositoryname + 
				", remoteFilePath=" + remoteFilePath + ", remoteFileName=" + remoteFileName + ", version=" +
				(string.IsNullOrEmpty(version) ? "<NULL>" : version) + ", doCompressed=" + doCompressed + ") returning " + (result == null ? "<NULL>" : result.ToString()));

			return result;
		}


		/// <summary>
		/// Null strings print as "&lt;NULL&gt;", while value-type fields such as size and
		/// versionCreated always print. Nested changes and custom attributes go through
		/// ChangesToStr and CustomsToStr.
		/// </summary>
		private string FileToStr(VaultFile result)
		{
			StringBuilder sb = new StringBuilder();
			if (result == null) { sb.Append("<NULL>"); }
			else
			{
				sb.Append("File(");
				sb.Append("baseChecksum=" + (string.IsNullOrEmpty(result.baseChecksum) ? "<NULL>" : result.baseChecksum));
				sb.Append("changes=" + ChangesToStr(result.changes));
				sb.Append("checksum=" + (string.IsNullOrEmpty(result.checksum) ? "<NULL>" : result.checksum));
				sb.Append("contentChanged=" + result.contentChanged.ToString());
				sb.Append("contentType=" + (string.IsNullOrEmpty(result.contentType) ? "<NULL>" : result.contentType));
				sb.Append("customAttributes=" + CustomsToStr(result.customAttributes));
				sb.Append("customAttributesChanged=" + result.customAttributesChanged.ToString());
				sb.Append("deleted=" + result.deleted);
				sb.Append("name=" + (string.IsNullOrEmpty(result.name) ? "<NULL>" : result.name));
				sb.Append("parentPath=" + (string.IsNullOrEmpty(result.parentPath) ? "<NULL>" : result.parentPath));
				sb.Append("size=" + result.size.ToString());
				sb.Append("versionCreated=" + result.versionCreated.ToString());
				sb.Append(")");
			}
			return sb.ToString();
		}

		/// <summary>
		/// content is optional and not logged. The resulting FilesCollection is logged through its
		/// own ToString, or as "&lt;NULL&gt;".
		/// </summary>
		public override FilesCollection CreateFile(string userUid, string repositoryname, string remoteFilename, string remoteFilepath,
			string localFilePath, bool doCompress, string content)
		{
			if (string.IsNullOrEmpty(userUid)) throw new ArgumentNullException("userUid");
			if (string.IsNullOrEmpty(repositoryname)) throw new ArgumentNullException("repositoryname");
			if (string.IsNullOrEmpty(remoteFilename)) throw new ArgumentNullException("remoteFilename");
			if (string.IsNullOrEmpty(remoteFilepath)) throw new ArgumentNullException("remoteFilepath");
			if (string.IsNullOrEmpty(localFilePath)) throw new ArgumentNullException("localFilePath");

			FilesCollection result = UnderlyingVaultProvider.CreateFile(userUid, repositoryname, remoteFilename, remoteFilepath, 
				localFilePath, doCompress, content);
			Log.LogDebug0("LoggingVaultProvider.CreateFile(userUid=" + userUid + ", repositoryname=" + repositoryname + ", remoteFilename=" 
				+ remoteFilename + ", remoteFilepath=" + remoteFilepath + ", localFilePath=" + localFilePath + ", doCompress=" + doCompress +
				", ...) returning " + (result == null ? "<NULL>" : result.ToString()));
			return result;
		}

		/// <summary>
		/// Closing is forwarded first. The log line confirms only that the inner Close returned.
		/// </summary>
		public override void Close()
		{
			UnderlyingVaultProvider.Close();
			Log.LogDebug0("LoggingVaultProvider.Close() called ");
		}

		/// <summary>
		/// This summarizes the result instead of listing it. A null result, a null array and an
		/// empty array all log the same "result.repositories.length=0". With three repositories
		/// named a, b and c, the log reads "3 respositories found; repositories[0].name = a,
		/// repositories[1].name = b", so only the first two names ever appear.
		/// </summary>
		public override RepositoryCollection GetRepositories(string userUid)
		{
			if (string.IsNullOrEmpty(userUid)) throw new ArgumentNullException("userUid");

			RepositoryCollection result = UnderlyingVaultProvider.GetRepositories(userUid);
			string details = "";
			if (result == null || result.repositories == null || result.repositories.Length == 0)
			{ details = "result.repositories.length=0"; }
			else 
			{
				if (result.repositories.Length == 1 )
				{ details = "1 respository found; repositories[0].name = " + (string.IsNullOrEmpty(result.repositories[0].name) ? 
					"<null>" : result.repositories[0].name); }
				else
				{
					if (result.repositories.Length >1) 
					{ 
						details = result.repositories.Length.ToString( ) + " respositories found; repositories[0].name = " +
							(string.IsNullOrEmpty(result.repositories[0].name) ? "<null>" : result.repositories[0].name) + 
							", repositories[1].name = " + (string.IsNullOrEmpty(result.repositories[1].name) ? "<null>" : result.repositories[1].name);}
				}
			}
			Log.LogDebug0("LoggingVaultProvider.GetRepositories(userUid=" + userUid + ") returning " + details);
			return result;
		}

		/// <summary>
		/// Both arguments must be non-empty. The created repository is logged with its name,
		/// lastModified and totalUsage.
		/// </summary>
		public override Repository CreateRepository(string userUid, string repositoryname)
		{
			if (string.IsNullOrEmpty(userUid)) throw new System.ArgumentNullException("userUid");
			if (string.IsNullOrEmpty(repositoryname)) throw new System.ArgumentNullException("repositoryname");

			Repository result = UnderlyingVaultProvider.CreateRepository(userUid, repositoryname);
			Log.LogDebug0("LoggingVaultProvider.CreaCreateRepositoryteFolder(userUid=" + userUid + ", repositoryname=" + repositoryname + ") returning " +
				RepositoryToStr(result));

			return result;
		}

		/// <summary>
		/// Two log shapes are used: "&lt;NULL&gt;" for a missing job, or the job's uid and status.
		/// If the job has a link, its rel and body follow the status.
		/// </summary>
		public override Job GetJob(string userUid, string uid)
		{
			if (string.IsNullOrEmpty(userUid)) throw new System.ArgumentNullException("userUid");
			if (string.IsNullOrEmpty(uid)) throw new System.ArgumentNullException("uid");

			Job result = UnderlyingVaultProvider.GetJob(userUid, uid);
			if (result == null)
			{
				Log.LogDebug0("LoggingVaultProvider.GetJob(userUid=" + userUid + ", uid=" + uid + ") returning <NULL>");
			}
			else
			{
				string link = "<NULL>";
				if (result.link != null) { link = "rel=" + (string.IsNullOrEmpty(result.link.rel) ? "<NULL>" : result.link.rel) +
					", body=" + (string.IsNullOrEmpty(result.link.body) ? "<NULL>" : result.link.body); }
				
				Log.LogDebug0("LoggingVaultProvider.GetJob(userUid=" + userUid + ", uid=" + uid + ") returning Job(uid=" + 
					(string.IsNullOrEmpty(result.uid) ? "<NULL>" : result.uid) + ", status=" + 
					(string.IsNullOrEmpty(result.status) ? "<NULL>" : result.status) + link +")");
			}

			return result;
		}		

		/// <summary>
		/// The result is formatted exactly like GetUserProfile's, through VaultUserToStr.
		/// </summary>
		public override VaultUser TESTGetUserDetails(string accountName)
		{
			if (string.IsNullOrEmpty(accountName)) throw new System.ArgumentNullException("accountName"); 

			VaultUser result = UnderlyingVaultProvider.TESTGetUserDetails(accountName);
			Log.LogDebug0("LoggingVaultProvider.TESTGetUserDetails(accountName=" + accountName + ") returning " + VaultUserToStr(result));

			return result;
		}

		/// <summary>
		/// The password must be non-empty, but the log always shows "&lt;hidden&gt;" in its place.
		/// The returned UserAuth is logged through its own ToString.
		/// </summary>
		public override UserAuth TESTAuthenticateUser(string accountName, string password)
		{
			if (string.IsNullOrEmpty(accountName)) throw new System.ArgumentNullException("accountName"); 
			if (string.IsNullOrEmpty(password)) throw new System.ArgumentNullException("password"); 

			UserAuth result = UnderlyingVaultProvider.TESTAuthenticateUser(accountName, password);
			Log.LogDebug0("LoggingVaultProvider.TESTAuthenticateUser(accountName=" + accountName + ", password=<hidden>) returning " +
				(result == null ? "<NULL>" : result.ToString()));

			return result;
		}

		/// <summary>
		/// Each string field is printed or replaced by "&lt;NULL&gt;". usage is checked for null
		/// separately, since its allowed and total are read only when it exists.
		/// </summary>
		private string VaultUserToStr(VaultUser result)
		{
			StringBuilder sb = new StringBuilder();
			if (result == null) { sb.Append("<NULL>"); }
			else
			{
				sb.Append("VaultUser(accountName=" + (string.IsNullOrEmpty(result.accountName) ? "<NULL>" : result.accountName));
				sb.Append(", accountStatus=" + (string.IsNullOrEmpty(result.accountStatus) ? "<NULL>" : result.accountStatus));
				sb.Append(", email=" + (string.IsNullOrEmpty(result.email) ? "<NULL>" : result.email));
				sb.Append(", firstName=" + (string.IsNullOrEmpty(result.firstName) ? "<NULL>" : result.firstName));
				sb.Append(", lastName=" + (string.IsNullOrEmpty(result.lastName) ? "<NULL>" : result.lastName));
				sb.Append(", notificationMethod=" + (string.IsNullOrEmpty(result.notificationMethod) ? "<NULL>" : result.notificationMethod));
				sb.Append(", phone=" + (string.IsNullOrEmpty(result.phone) ? "<NULL>" : result.phone));
				sb.Append(", repositoryCount=" + result.repositoryCount.ToString());
				sb.Append(", serviceLevel=" + (string.IsNullOrEmpty(result.serviceLevel) ? "<NULL>" : result.serviceLevel));
				sb.Append(", uid=" + (string.IsNullOrEmpty(result.uid) ? "<NULL>" : result.uid));
				if (result.usage == null) { sb.Append(", usage = <NULL>"); }
				else { sb.Append(", usage = (allowed=" + result.usage.allowed.ToString() + ", total=" + result.usage.total.ToString() + ")");}
				sb.Append(")");
			}
			return sb.ToString();
		}

		/// <summary>
		/// Walks the change array and prints each entry with its position. For [null, change with
		/// type "add" and no detail], the output is "Changes(change[] count=2, [0]=&lt;NULL&gt;,
		/// [1]=(type=add, detail=&lt;NULL&gt;))".
		/// </summary>
		private string ChangesToStr(Changes result)
		{
			StringBuilder sb = new StringBuilder();
			if (result == null) { sb.Append("<NULL>"); }
			else
			{
				sb.Append("Changes(");
				if (result.change == null) { sb.Append("change=<NULL>"); }
				else
				{
					sb.Append("change[] count=" + result.change.Length.ToString());
					// foreach gives no index, so the position is counted by hand. It also advances
					// for null entries, so the printed positions match the array positions.
					int count = 0;
					foreach( Change c in result.change)
					{
						if (c == null) { sb.Append(", [" + count.ToString( ) + "]=<NULL>"); }
						else
						{
							sb.Append(", [" + count.ToString( ) + "]=(type=" + (string.IsNullOrEmpty(c.type) ? "<NULL>" : c.type));
							if (c.detail == null) { sb.Append(", detail=<NULL>"); }
							else
							{
								sb.Append(", detail=(" + (string.IsNullOrEmpty(c.detail.name) ? "<NULL>" : c.detail.name) + (string.IsNullOrEmpty(c.detail.value) ? "<NULL>" : c.detail.value) + ")");
							}
							sb.Append(")");
						}
						count++;
					 }
				}
				sb.Append(")");
			}
			return sb.ToString();
		}

		/// <summary>
		/// Only the number of files is printed, not their contents, so a folder's file list adds
		/// just one short field.
		/// </summary>
		private string FilesToStr(VaultFile[] result)
		{
			StringBuilder sb = new StringBuilder();
			if (result == null) { sb.Append("<NULL>"); }
			else
			{
				sb.Append("Files(count=" + result.Length.ToString() + ")");
			}
			return sb.ToString();
		}

		/// <summary>
		/// Prints the count and then at most the first two entries. Those are appended as objects
		/// through StringBuilder.Append, so they use Custom's own ToString rather than CustomToStr.
		/// </summary>
		private string CustomsToStr(Custom[] result)
		{
			StringBuilder sb = new StringBuilder();
			if (result == null) { sb.Append("<NULL>"); }
			else
			{
				sb.Append("Custom[] count=" + result.Length.ToString());
				if (result.Length > 0) { sb.Append(result[0]); }
				if (result.Length > 1) { sb.Append(result[1]); }
				sb.Append(")");
			}
			return sb.ToString();
		}

		/// <summary>
		/// Prints one name and value pair. FolderToStr uses it for filesystemWinName.
		/// </summary>
		private string CustomToStr(Custom result)
		{
			StringBuilder sb = new StringBuilder();
			if (result == null) { sb.Append("<NULL>"); }
			else
			{
				sb.Append("Custom(");
				sb.Append("name=" + (string.IsNullOrEmpty(result.name) ? "<NULL>" : result.name));
				sb.Append(", value=" + (string.IsNullOrEmpty(result.value) ? "<NULL>" : result.value));
				sb.Append(")");
			}
			return sb.ToString();
		}

		/// <summary>
		/// Like FilesToStr, this prints only the subfolder count, so nested folders are not
		/// expanded.
		/// </summary>
		private string FoldersToStr(VaultFolder[] result)
		{
			StringBuilder sb = new StringBuilder();
			if (result == null) { sb.Append("<NULL>"); }
			else
			{
				sb.Append("count=" + result.Length.ToString());
			}
			return sb.ToString();
		}

		/// <summary>
		/// Combines the helpers above. Changes are printed in full, while files and subfolders
		/// appear only as counts, so the line's length doesn't grow with the depth of the folder
		/// tree.
		/// </summary>
		private string FolderToStr(VaultFolder result)
		{
			StringBuilder sb = new StringBuilder();
			if ( result == null) { sb.Append("<NULL>"); }
			else
			{
				sb.Append("Folder(");
				sb.Append("changes=" + ChangesToStr(result.changes));
				sb.Append(", checksum=" + (string.IsNullOrEmpty(result.checksum) ? "<NULL>" : result.checksum));
				sb.Append(", deleted=" + result.deleted.ToString( ));
				sb.Append(", files=" + FilesToStr(result.files));
				sb.Append(", filesystemWinName=" + CustomToStr(result.filesystemWinName));
				sb.Append(", folders=" + FoldersToStr(result.folders));
				sb.Append(", name=" + (string.IsNullOrEmpty(result.name) ? "<NULL>" : result.name));
				sb.Append(", parentPath=" + (string.IsNullOrEmpty(result.parentPath) ? "<NULL>" : result.parentPath));
				sb.Append(", size=" + result.size.ToString( ));
				sb.Append(", versionCreated=" + result.versionCreated.ToString( ));
				sb.Append(")");
			 }
			return sb.ToString( );
		}

		/// <summary>
		/// Prints the name, or "&lt;NULL&gt;", followed by lastModified and totalUsage through
		/// their ToString.
		/// </summary>
		private string RepositoryToStr(Repository result)
		{
			StringBuilder sb = new StringBuilder();
			if (result == null) { sb.Append("<NULL>"); }
			else
			{
				sb.Append("Repository(");
				sb.Append("name=" + (string.IsNullOrEmpty(result.name) ? "<NULL>" : result.name));
				sb.Append(", lastModified=" + result.lastModified.ToString());
				sb.Append(", totalUsage=" + result.totalUsage.ToString());
				sb.Append(")");
			}
			return sb.ToString();
		}
		#endregion
	}
}
