/*
 * Implements a client for a remote vault REST service on top of a WCF WebChannelFactory. Each
 * repository, file, folder, user and usage operation becomes one HTTP call whose XML body is
 * deserialized with XmlSerializer. Every call opens an OperationContextScope on the shared channel
 * and stamps it through SetVaultRequestHeaders, which also replays the stored cookie as an
 * Authorization header; many calls then capture any Set-Cookie reply into that same cookie field.
 * Files are uploaded either whole, as one multipart body, or in 10 MiB chunks that are each posted
 * as content and then committed by a files document listing their tokens; chunk tokens are
 * persisted through a callback so a repeated upload can skip chunks whose checksum already
 * matches. Streams opened during uploads are tracked in a shared list and closed together by
 * CloseActiveStreams, and failures are handed to IOHelper together with the OnAuthChange event.
 */
using System.IO;
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;
using JalvaRia.Common;

using smp = JalvaRia.SyncDrive.Domain.RESTModel;


namespace JalvaRia.SyncDrive.Domain.RESTModel
{
    /// <summary>
    /// Holds one channel, one cookie, one active-stream list and one chunk buffer per instance, so
    /// every operation on an instance shares the same session state, and concurrent uploads on one
    /// instance share the stream list and the chunk buffer.
    /// </summary>
    public class Vault : IVaultProvider
    {
        #region constant variables
        /// <summary>
        /// 10485760 bytes is 10 MiB. It is the size of each chunk in CreateFileChunked, the length
        /// of the preallocated chunk buffer, and the chunk size handed to MultiStream for
        /// whole-file uploads.
        /// </summary>
        private const UInt32 _chunkSize      = 10485760; // 10MB
        /// <summary>
        /// 1048576 bytes is 1 MiB. Besides backing ChunkThreshold, it is the buffer size
        /// CalculateChecksum gives its BufferedStream when hashing a file.
        /// </summary>
        private const UInt32 _chunkThreshold = 1048576;
        #endregion
    
        #region class variables
        /// <summary>
        /// Typed proxy produced in Open. Every operation casts it to IContextChannel to open an
        /// OperationContextScope, so Open must have succeeded before any call.
        /// </summary>
        private IVault _vaultChannel           = null;
        private String _baseUrl                = null;
        private string _tempFolder             = "";
        private System.Uri _uri                = null;
        private VaultUser _user                = null;
        /// <summary>
        /// Raw Set-Cookie value last seen from the server, or the value given to the constructor.
        /// SetCookie turns it into Authorization and Cookie headers, and CheckResponseCookie
        /// replaces it whenever a response carries a new one.
        /// </summary>
        private string _cookie                 = "";
        /// <summary>
        /// Streams opened by uploads (the local file, the multipart wrapper and the responses) are
        /// added here under _activeStreamLock, so CloseActiveStreams can close all of them after
        /// either success or failure.
        /// </summary>
        List<Stream>   _activeStreams          = new List<Stream>();
        private Object _activeStreamLock       = new Object();
        /// <summary>
        /// Preallocated 10 MiB buffer that CreateFileChunked refills for each chunk. The
        /// MemoryStream sent for a chunk wraps this array rather than a copy, so its contents
        /// change with the next read.
        /// </summary>
        byte[] _chunkBytes                     = new byte[_chunkSize];
        private IConfiguration _configuration         = null;
        /// <summary>
        /// Set only between Open and Close. Open does nothing while it is non-null, and Close
        /// clears it so a later Open rebuilds the binding, factory and channel.
        /// </summary>
        private WebChannelFactory<IVault> _factory     = null;
        private IWireStatistics _statistics            = null;
        /// <summary>
        /// Consulted by CreateFileChunked when a chunk post gets 401 Unauthorized; a true result
        /// retries the same chunk.
        /// </summary>
        private IRequestAuthentication _requestAuthentication = null;
        #endregion

        #region class properties
        /// <summary>
        /// Lets callers read the stored cookie to persist it, or install one obtained elsewhere. A
        /// new value takes effect on the next request, because SetCookie reads the field each time.
        /// </summary>
        public string Cookie
        {
            get
            {
                return _cookie;
            }
            set
            {
                _cookie = value;
            }
        }

        /// <summary>
        /// Null until GetUserProfile succeeds, which caches the deserialized profile here.
        /// </summary>
        public VaultUser User
        {
            get { return _user; }
        }
        /// <summary>
        /// Chunk size used for big files uploads.
        /// </summary>
        public UInt32 ChunkSize 
        {
            get;
            private set;
        }
        /// <summary>
        /// Threshold after which big files can be chunked.
        /// </summary>
        public UInt32 ChunkThreshold 
        {
            get;
            private set;
        }
        #endregion

        #region event handlers
        /// <summary>
        /// Passed to every IOHelper exception handler, so authentication changes detected while
        /// handling a failure can reach subscribers.
        /// </summary>
        public event AuthChangeHandler OnAuthChange;

        #endregion

        #region class constructors
        /// <summary>
        /// Stores the collaborators and then calls Open. Construction therefore connects to the
        /// configured vault URI and can throw DVConnectionException when the channel cannot be
        /// built.
        /// </summary>
        public Vault(IConfiguration configuration, String tempFolder, String cookie, IRequestAuthentication requestAuthentication, IWireStatistics statistics)
        {
            ChunkSize = _chunkSize;
            ChunkThreshold = _chunkThreshold;
            _configuration = configuration;
            _tempFolder = tempFolder;
            _cookie = cookie;
            _requestAuthentication = requestAuthentication;
            _statistics = statistics;
            Open();
        }

        /// <summary>
        /// Closes the factory and disposes the channel proxy when the instance is collected.
        /// </summary>
        ~Vault()
        {
            Close();
            if (_vaultChannel != null)
            {
                ((IDisposable)_vaultChannel).Dispose();
            }
        }
        #endregion

        #region IVaultProvider implementation

        /// <summary>
        /// Builds the WCF binding, factory and channel once and returns at once while _factory is
        /// set. Any exception during setup is logged and rethrown as a DVConnectionException with
        /// the NotConnected code.
        /// </summary>
        public void Open()
        {
            if (_factory == null)
            {
                try
                {
                    Log.LogInformation("Vault.Open: opening connection to Vault server on: \"" + _configuration.GetVaultUri() + "\"");

                    WebHttpBinding binding = null;
                    // The scheme test lowercases the URI first, so an "HTTPS:" address also gets
                    // Transport security; any other scheme gets a plain binding.
                    if (_configuration.GetVaultUri().ToLower().StartsWith("https:"))
                    {
                        binding = new WebHttpBinding(WebHttpSecurityMode.Transport);
                    }
                    else
                    {
                        binding = new WebHttpBinding();
                    }

                    // Streamed mode lets upload and download bodies pass through without being
                    // buffered whole in memory, which the multipart and chunked uploads and
                    // DownloadFile rely on.
                    binding.TransferMode = TransferMode.Streamed;
                    // 1024*1024*1024 + 512*1024*1024 = 1610612736 bytes, the largest message the
                    // binding will accept.
                    binding.MaxReceivedMessageSize = 1024 * 1024 * 1024 + 512 * 1024 * 1024; //1.5GB
                    binding.OpenTimeout = new System.TimeSpan(0, 10, 0);
                    binding.SendTimeout = new System.TimeSpan(0, 10, 0);
                    binding.ReceiveTimeout = new System.TimeSpan(0, 10, 0);
                    // Cookies are not handled by the binding. SetCookie writes them on each
                    // request and CheckResponseCookie reads Set-Cookie from responses.
                    binding.AllowCookies = false;

                    IOHelper.ConfigureProxy(ref binding);

                    _uri = new Uri(_configuration.GetVaultUri());
                    _factory = new WebChannelFactory<IVault>(binding, _uri);
                    // When the Mono runtime type is present, the channel comes from the
                    // MonoWebChannel helper instead of the factory. The factory is still created,
                    // and it is what Close aborts.
                    _vaultChannel = Type.GetType("Mono.Runtime") != null ? Stubs.WebChannel.MonoWebChannel.CreateChannel<IVault>(binding, _uri) : _factory.CreateChannel();
                    if (_vaultChannel != null)
                    {
                        _baseUrl = _configuration.GetVaultUri();
                        Log.LogInformation("Connection to Vault server was established");
                    }
                    else
                    {
                        Log.LogError("Connection to Vault server could not be established");
                    }
                }
                catch (Exception e)
                {
                    Log.LogError("Vault server is unreachable: " + e.Message);
                    throw new DVConnectionException(DVConnectionException.ErrorCode.NotConnected, "Vault server is unreachable: " + e.Message, e);
                }
            }
        }

        /// <summary>
        /// Aborts rather than closes the factory, logs and swallows any exception from the abort,
        /// and always clears _factory in the finally block so Open can run again.
        /// </summary>
        public void Close()
        {
            Log.LogInformation("Vault.Close");
            if(_factory != null)
            {
                try
                {
                    try
                    {
                        _factory.Abort();
                    }
                    catch (Exception exC)
                    {
                        Log.LogDebug0("Vault.Close: communicationException caught when closing: " + exC.Message);
                    }
                }
                finally
                {
                    Log.LogDebug0("Vault.Close: previous close attempts failed, aborting the channel");
                    _factory = null;
                }
            }
        }

        /// <summary>
        /// Follows the shape shared by the single-call operations. It opens a scope, stamps
        /// headers, logs a statistics event, calls the channel, deserializes the XML body and picks
        /// up any new cookie. On failure IOHelper.HandleException decides what happens, and if it
        /// returns, null comes back.
        /// </summary>
        public smp.RepositoryCollection GetRepositories(string userUid)
        {

            try
            {
                Log.LogDebug2("GetRepositories for user: " + userUid);

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    _statistics.LogEvent("ListRepositories");
                    Stream stream = _vaultChannel.ListRepositories(userUid);
                    XmlSerializer xs = new XmlSerializer(typeof(smp.RepositoryCollection));
                    smp.RepositoryCollection repositories = (smp.RepositoryCollection)xs.Deserialize(stream);
                    // Must run while the scope is still open, because it reads the response
                    // properties from OperationContext.Current.
                    CheckResponseCookie();
                    return repositories;
                }
            }
            catch (Exception e)
            {
                IOHelper.HandleException(e, "GetRepositories", userUid, null, null, OnAuthChange);
            }

            return null;
        }

        /// <summary>
        /// Creates a repository and returns the server's description of it; a handled failure gives
        /// null.
        /// </summary>
        public smp.Repository CreateRepository(string userUid, string repositoryname)
        {
            try
            {
                Log.LogDebug2("CreateRepository: " + repositoryname + " for user: " + userUid);

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    _statistics.LogEvent("CreateRepository");
                    Stream stream = _vaultChannel.CreateRepository(userUid, repositoryname);
                    XmlSerializer xs = new XmlSerializer(typeof(smp.Repository));
                    smp.Repository repository = (smp.Repository)xs.Deserialize(stream);
                    CheckResponseCookie();
                    return repository;
                }
            }
            catch (Exception e)
            {
                IOHelper.HandleException(e, "CreateRepository", userUid, repositoryname, null, OnAuthChange);
            }
            return null;
        }

        public smp.Repository GetRepository(string userUid, string repositoryname)
        {
            try
            {
                Log.LogDebug2("GetRepository: " + repositoryname + " for user: " + userUid);

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    _statistics.LogEvent("GetRepositoryDetails");
                    Stream stream = _vaultChannel.GetRepositoryDetails(userUid, repositoryname);
                    XmlSerializer xs = new XmlSerializer(typeof(smp.Repository));
                    smp.Repository repository = (smp.Repository)xs.Deserialize(stream);
                    CheckResponseCookie();
                    return repository;
                }
            }
            catch (Exception e)
            {
                IOHelper.HandleException(e, "GetRepository", userUid, null, null, OnAuthChange);
            }
            return null;
        }

        /// <summary>
        /// Renames a repository. It returns nothing, so failures surface only through
        /// IOHelper.HandleException.
        /// </summary>
        public void UpdateRepository(string userUid, string repositoryname, string new_repositoryname)
        {
            _statistics.LogEvent("UpdateRepository");
            try
            {
                Log.LogDebug2(String.Format("UpdateRepository {0} for user: {1}. New repository name: {2}", repositoryname, userUid, new_repositoryname));

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    _statistics.LogEvent("UpdateRepository");
                    _vaultChannel.UpdateRepository(userUid, repositoryname, new_repositoryname);
                    CheckResponseCookie();
                }
            }
            catch (Exception e)
            {
                IOHelper.HandleException(e, "UpdateRepository", userUid, repositoryname, new_repositoryname, OnAuthChange);
            }
        }

        /// <summary>
        /// Asks the server whether the remote file has the given checksum. A normal response
        /// returns its Checksums. An HTTP 412 response carries a fragment challenge, which is
        /// answered through RecalculateChecksum instead. Any other failure goes to
        /// IOHelper.HandleException.
        /// </summary>
        public Checksums GetChecksum(string userUid, string repositoryname, string checksum, String remoteFilename, String localFilename)
        {
            Stream stream = null;

            try
            {
                Log.LogDebug2(String.Format("GetChecksum: user: {0}, repository: {1}, checksum: {2}, path: {3}", userUid, repositoryname, checksum, remoteFilename));
                Checksums checksums = new Checksums();
                checksums.checksum = new Checksum[1];
                checksums.checksum[0] = new Checksum();
                checksums.checksum[0].value = checksum;
                checksums.checksum[0].path = remoteFilename;

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    _statistics.LogEvent("GetFileDeltaSignature");
                    stream = _vaultChannel.GetFileDeltaSignature(userUid, repositoryname, remoteFilename, checksum);
                    XmlSerializer xs = new XmlSerializer(typeof(Checksums));
                    Checksums ret = (Checksums)xs.Deserialize(stream);
                    CheckResponseCookie();
                    return ret;
                }
            }
            catch (Exception e)
            {
                // WCF wraps the HTTP failure, so the status code is read from the response of the
                // inner WebException.
                if(e.InnerException is WebException)
                {
                    WebException web = (WebException)e.InnerException;
                    WebResponse resp = web.Response;
                    try
                    {
                        HttpWebResponse htresp = (HttpWebResponse)resp;
                        // 412 Precondition Failed means the file is on the server with a different
                        // checksum. The response body names a fragment (offset, length, nonce) of
                        // the local file to prove.
                        if (htresp != null && htresp.StatusCode == HttpStatusCode.PreconditionFailed)
                        {
                            //file on the server but different checksum
                            Stream rstream = resp.GetResponseStream();
                            try
                            {
                                XmlSerializer xs = new XmlSerializer(typeof(Checksums));
                                Checksums ret = (Checksums)xs.Deserialize(rstream);
                                return RecalculateChecksum(userUid, 
                                    repositoryname, ret, remoteFilename, localFilename);
                            }
                            finally
                            {
                                if (rstream != null) rstream.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        // The error response is disposed on every path, including after the 412
                        // branch has returned its result.
                        if (resp != null) resp.Dispose();
                    }
                }
                // Reached for non-web errors and for web errors with any status other than 412.
                IOHelper.HandleException(e, "GetChecksum", userUid, repositoryname, remoteFilename, OnAuthChange);
            }
            return null;
        }

        /// <summary>
        /// Answers a fragment challenge. It copies length bytes starting at offset from the local
        /// file into a temp file and hashes them, then hashes the nonce followed by that digest as
        /// raw bytes, and passes the result with the original checksum to PostFragmentChecksum.
        /// </summary>
        private Checksums RecalculateChecksum(string userUid, string repositoryname, Checksums sums, 
            String remoteFilename, String localFilename)
        {
            long offset = sums.checksum[0].fragment.offset;
            int length = sums.checksum[0].fragment.length;
            String nonce = sums.checksum[0].fragment.nonce;

            // The temp name is the temp folder string plus a GUID with no separator inserted, so
            // _tempFolder must already end with one.
            String tmpFilename = _tempFolder + Guid.NewGuid().ToString();
            FileStream tmpFile = new FileStream(tmpFilename, FileMode.Create);

            FileStream file = new FileStream(localFilename, FileMode.Open, FileAccess.ReadWrite);
            file.Seek(offset, SeekOrigin.Begin);
            byte[] buf = new byte[length];
            // Read can return fewer bytes than requested near the end of the file, so only toWrite
            // bytes go into the temp file; a fragment lying past the end hashes as an empty file.
            int toWrite = file.Read(buf, 0, length);
            tmpFile.Write(buf, 0, toWrite);
            tmpFile.Close();
            file.Close();

            //make sure in hex like on the server
            string sumNoNonce = CalculateChecksum(tmpFilename);

            //add the nonce and calculate a new checksum
            tmpFile = new FileStream(tmpFilename, FileMode.Create);
            // The nonce and the hex digest are joined as text and decoded two hex digits at a time
            // into bytes. For example, a nonce "0a1b" followed by a digest starting "ff" yields
            // bytes 0x0A, 0x1B, 0xFF and so on. Both strings must be even-length hex, or Substring
            // or Int32.Parse throws.
            sumNoNonce = nonce + sumNoNonce;
            for (int i = 0; i < sumNoNonce.Length; i += 2)
            {
                int j = Int32.Parse(sumNoNonce.Substring(i, 2),
                    System.Globalization.NumberStyles.HexNumber);
                tmpFile.WriteByte(Convert.ToByte(j));
            }
            tmpFile.Close();
            // The second SHA-256, again as lowercase hex, is the fragment checksum handed on with
            // the original checksum.
            sumNoNonce = CalculateChecksum(tmpFilename);

            //send the checksum with fragment
            return PostFragmentChecksum(userUid, repositoryname, 
                remoteFilename, sums.checksum[0].value, sumNoNonce);
        }

        /// <summary>
        /// Builds a single-entry Checksums document pairing the file checksum with the fragment
        /// checksum and its string length. Failures go to IOHelper.HandleException with the server
        /// path, and null is returned if that handler returns.
        /// </summary>
        private Checksums PostFragmentChecksum(string userUid, string repositoryname, 
            String fileOnServer, String checksum, String fragmentChecksum)
        {
            Stream stream = null;
            try
            {
                Log.LogDebug2(String.Format("PostFragmentChecksum: user: {0}, repository: {1}, checksum: {2}, path: {3}", userUid, repositoryname, checksum, fileOnServer));
                Checksums checksums = new Checksums();
                checksums.checksum = new Checksum[1];
                checksums.checksum[0] = new Checksum();
                checksums.checksum[0].value = checksum;
                checksums.checksum[0].fragment = new Fragment
                {
                    checksum = fragmentChecksum,
                    length = fragmentChecksum.Length
                };
                checksums.checksum[0].path = fileOnServer;

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    XmlSerializer xs = new XmlSerializer(typeof(Checksums));
                    Checksums ret = (Checksums)xs.Deserialize(stream);
                    CheckResponseCookie();
                    return ret;
                }
            }
            catch (Exception e)
            {
                IOHelper.HandleException(e, "PostFragmentChecksum", userUid, repositoryname, fileOnServer, OnAuthChange);
            }
            return null;
        }

        /// <summary>
        /// Hashes the whole file with SHA-256 through a 1 MiB BufferedStream and returns 64
        /// lowercase hex characters, two per byte via the "x2" format. FileShare.ReadWrite lets a
        /// file be hashed while another handle still has it open for writing.
        /// </summary>
        public String CalculateChecksum(string filename)
        {
            Log.LogDebug2(String.Format("Vault.CalculateChecksum: file: {0}", filename));
            String digest = "";
            using (var s = new System.IO.BufferedStream(new System.IO.FileStream(filename,
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite),
                (int)_chunkThreshold))
            {
                var sha = new SHA256Managed();
                byte[] hex = sha.ComputeHash(s);
                s.Close();
                for (int j = 0; j < hex.Length; j++)
                {
                    digest += hex[j].ToString("x2");
                }
            }
            Log.LogDebug2(String.Format("Vault.CalculateChecksum: file: {0}, checksum: {1}", filename, digest));
            return digest;
        }

        /// <summary>
        /// In-memory variant that hashes only the first length bytes of sumIn, which lets
        /// CreateFileChunked hash a partly filled shared buffer. The result has the same
        /// 64-character lowercase hex form as the file overload, so chunk checksums compare
        /// directly with stored ones.
        /// </summary>
        public static string CalculateChecksum(byte[] sumIn, int length)
        {
            String digest = "";
            var sha = new SHA256Managed();
            byte[] hex = sha.ComputeHash(sumIn, 0, length);
            for (int j = 0; j < hex.Length; j++)
            {
                digest += hex[j].ToString("x2");
            }
            sumIn = null;
            Log.LogDebug2(String.Format("Vault.CalculateChecksum in-memory: {0}", digest));
            return digest;
        }

        /// <summary>
        /// Fetches a job by its identifier, such as the Job returned by CreateFileChunked when the
        /// server answers the commit with 202 Accepted.
        /// </summary>
        public smp.Job GetJob(string userUid, string uid)
        {
            try
            {
                Log.LogDebug2(String.Format("Vault.GetJob: user: {0}", uid));

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    Stream stream = null;
                    
                    _statistics.LogEvent("GetJob");
                    stream = _vaultChannel.GetJob(userUid, uid);
                                    
                    XmlSerializer xs = new XmlSerializer(typeof(smp.Job));
                    smp.Job job = (smp.Job)xs.Deserialize(stream);
                    CheckResponseCookie();
                    return job;
                }
            }
            catch(Exception e)
            {
                IOHelper.HandleException(e, "GetJob", userUid, uid, "", OnAuthChange);
            }
            return null;
        }

        /// <summary>
        /// The server path is filePath, a slash and fileName. showdeleted is sent as the literal
        /// text "true" or "false".
        /// </summary>
        public smp.VaultFile GetFileMetadata(string userUid, string repositoryname, string filePath, string fileName, bool showdeleted)
        {
            string path = filePath + "/" + fileName;
            try
            {
                Log.LogDebug2(String.Format("Vault.GetFileMetadata: file: {0}, repository: {1}, user: {2}", path, repositoryname, userUid));
                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    Stream stream = null;

                    _statistics.LogEvent("GetFileMetadata");
                    stream = _vaultChannel.GetFileMetadata(userUid, repositoryname, path, showdeleted ? "true" : "false");

                    XmlSerializer xs = new XmlSerializer(typeof(smp.VaultFile));
                    smp.VaultFile file = (smp.VaultFile)xs.Deserialize(stream);
                    CheckResponseCookie();
                    return file;
                }
            }
            catch (Exception e)
            {
                IOHelper.HandleException(e, "GetFileMetadata", userUid, repositoryname, filePath + "/" + fileName, OnAuthChange);
            }

            return null;
        }

        /// <summary>
        /// A rename within one folder is a move whose source and destination differ only in the
        /// last segment; a slash is inserted between the folder and each name.
        /// </summary>
        public smp.VaultFile RenameFile(string userUid, string repositoryname, string folder, string origName, string newName)
        {
            Log.LogDebug2(String.Format("Vault.RenameFile: file: {0}, repository: {1}, user: {2}", folder + origName, repositoryname, userUid));
            return (smp.VaultFile)Move(userUid, repositoryname, folder + "/" + origName, folder + "/" + newName, typeof(smp.VaultFile));
        }

        /// <summary>
        /// The folder names are full paths and go to Move unchanged.
        /// </summary>
        public smp.VaultFolder RenameFolder(string userUid, string repositoryname, string origName, string newName)
        {
            Log.LogDebug2(String.Format("Vault.RenameFolder: folder: {0}, repository: {1}, user: {2}", origName, repositoryname, userUid));
            return (smp.VaultFolder)Move(userUid, repositoryname, origName, newName, typeof(smp.VaultFolder));
        }

        /// <summary>
        /// Shared by both renames. The caller supplies the type into which the MoveFile response is
        /// deserialized, so the result must be cast back to that type. The cookie is refreshed
        /// before the body is deserialized.
        /// </summary>
        internal Object Move(string userUid, string repositoryname, string source, string dest, Type type)
        {
            Log.LogDebug2(String.Format("Vault.Move: {0} to {1}, repository: {2}, user: {3}", source, dest, repositoryname, userUid));
            try
            {
                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    _statistics.LogEvent("MoveFile");
                    var stream = _vaultChannel.MoveFile(userUid, repositoryname, source, dest);
                    CheckResponseCookie();
                    return new XmlSerializer(type).Deserialize(stream);
                }
            }
            catch(Exception e)
            {
                IOHelper.HandleException(e, "Move", userUid, repositoryname, source, OnAuthChange);
            }
            return null;
        }

        /// <summary>
        /// Paths and names are concatenated with no separator, so sourcePath and destPath must
        /// already end with one; "/docs/" and "a.txt" give "/docs/a.txt".
        /// </summary>
        public smp.VaultFile CopyFile(string userUid, string repositoryname, string sourcePath, string sourceFilename, string destPath, string destFilename)
        {
            string src = sourcePath + sourceFilename;
            string dest = destPath + destFilename;
            Log.LogDebug2(String.Format("Vault.CopyFile: {0} to {1}, repository: {2}, user: {3}", src, dest, repositoryname, userUid));

            try
            {
                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    _statistics.LogEvent("CopyFile");
                    Stream stream = _vaultChannel.CopyFile(userUid, repositoryname, src, dest);
                    XmlSerializer xs = new XmlSerializer(typeof(smp.VaultFile));
                    smp.VaultFile file = (smp.VaultFile)xs.Deserialize(stream);
                    CheckResponseCookie();
                    return file;
                }
            }
            catch (Exception e)
            {
                IOHelper.HandleException(e, "CopyFile", userUid, repositoryname, src, OnAuthChange);
            }
            return null;
        }

        /// <summary>
        /// Builds filePath + "/" + fileName and forwards the permanently flag as given.
        /// </summary>
        public void DeleteFile(string userUid, string repositoryname, string filePath, string fileName, bool permanently)
        {
            string path = filePath + "/" + fileName;
            try
            {
                Log.LogDebug2(String.Format("Vault.DeleteFile: repository: {0}, user: {1}, path {2}, permanently: {3}", repositoryname, userUid, path, permanently));

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    _statistics.LogEvent("DeleteFile");
                    _vaultChannel.DeleteFile(userUid, repositoryname, permanently, path);
                    CheckResponseCookie();
                }
            }
            catch (Exception e)
            {
                IOHelper.HandleException(e, "DeleteFile", userUid, repositoryname, path, OnAuthChange);
            }
        }

        public void DeleteFolder(string userUid, string repositoryname, string path, bool permanently)
        {
            Log.LogDebug2(String.Format("Vault.DeleteFolder: repository: {0}, user: {1}, path {2}, permanently: {3}", repositoryname, userUid, path, permanently));
            try
            {
                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    _statistics.LogEvent("DeleteFolder");
                    _vaultChannel.DeleteFolder(userUid, repositoryname, path, permanently);
                    CheckResponseCookie();
                }
            }
            catch (Exception e)
            {
                IOHelper.HandleException(e, "DeleteFolder", userUid, repositoryname, path, OnAuthChange);
            }
        }

        /// <summary>
        /// Besides returning the profile, stores it in _user for the User property. A handled
        /// failure returns null and leaves any earlier profile in place.
        /// </summary>
        public VaultUser GetUserProfile(string accountName)
        {
            try
            {
                Log.LogDebug2("Vault.GetUserProfile: user: " + accountName);

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    _statistics.LogEvent("GetUserProfile");
                    Stream stream = _vaultChannel.GetUserProfile(accountName);
                    XmlSerializer xs = new XmlSerializer(typeof(VaultUser));
                    _user = (VaultUser)xs.Deserialize(stream);
                    CheckResponseCookie();
                    return _user;
                }
            }
            catch (Exception e)
            {
                IOHelper.HandleException(e, "GetUserProfile", accountName, null, null, OnAuthChange);
            }

            return null;
        }

        /// <summary>
        /// Builds the one-file FilesCollection sent as the first multipart part. Size comes from
        /// the FileInfo, and two custom attributes carry the local file name and the encoded
        /// attribute letters.
        /// </summary>
        private smp.FilesCollection PrepareFileXml(String remoteFilepath, String remoteFilename, String sum, String originalChecksum,
            String windowsFilesystemName, FileInfo f, String content)
        {
            smp.FilesCollection filesIn = new smp.FilesCollection();
            filesIn.files = new VaultFile[1];
            // originalChecksum must not be null here. With it empty, the file's own checksum is
            // sent. Otherwise originalChecksum becomes checksum and sum becomes baseChecksum,
            // matching the "patch" part name used in PrepareCreateFileRequest. CreateFile passes
            // an empty string, so whole-file uploads always take this branch.
            if (originalChecksum.Length == 0)
            {
                Log.LogDebug2(String.Format("prepareFileXml: name: {0}, path: {1}, checksum: {2})", remoteFilename, remoteFilepath, sum));
                filesIn.files[0] = new VaultFile
                {
                    checksum = sum
                };
            }
            else
            {
                Log.LogDebug2(String.Format("prepareFileXml: name: {0}, path: {1}, checksum: {2}, base_checksum: {3})", remoteFilename, remoteFilepath, originalChecksum, sum));
                filesIn.files[0] = new VaultFile
                {
                    checksum = originalChecksum,
                    baseChecksum = sum
                };
            }
            filesIn.files[0].size = f.Length;
            filesIn.files[0].parentPath = remoteFilepath;
            filesIn.files[0].name = remoteFilename;
            filesIn.files[0].contentType = content;
            filesIn.files[0].customAttributes = new Custom[2];
            filesIn.files[0].customAttributes[0] = new Custom()
            {
                name = "win-name",
                value = windowsFilesystemName
            };
            filesIn.files[0].customAttributes[1] = new Custom()
            {
                name = "win-attributes",
                value = EncodeAttributes(f.Attributes)
            };
            return filesIn;
        }

        /// <summary>
        /// Encodes file attributes as one letter per set flag, in a fixed order.
        /// ReadOnly|Hidden|Archive gives "RHA", and a file with only Normal set gives "N".
        /// Directory maps to F, SparseFile to Y and ReparsePoint to P, and a value with none of the
        /// listed flags gives an empty string.
        /// </summary>
        public String EncodeAttributes(FileAttributes fAttr)
        {
            String attr = "";
            //GENERIC: N
            if ((fAttr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly) attr += "R";
            if ((fAttr & FileAttributes.Hidden) == FileAttributes.Hidden) attr += "H";
            if ((fAttr & FileAttributes.System) == FileAttributes.System) attr += "S";
            if ((fAttr & FileAttributes.Directory) == FileAttributes.Directory) attr += "F";
            if ((fAttr & FileAttributes.Archive) == FileAttributes.Archive) attr += "A";
            if ((fAttr & FileAttributes.Device) == FileAttributes.Device) attr += "D";
            if ((fAttr & FileAttributes.Temporary) == FileAttributes.Temporary) attr += "T";
            if ((fAttr & FileAttributes.SparseFile) == FileAttributes.SparseFile) attr += "Y";
            if ((fAttr & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint) attr += "P";
            if ((fAttr & FileAttributes.Compressed) == FileAttributes.Compressed) attr += "C";
            if ((fAttr & FileAttributes.Offline) == FileAttributes.Offline) attr += "O";
            if ((fAttr & FileAttributes.NotContentIndexed) == FileAttributes.NotContentIndexed) attr += "I";
            if ((fAttr & FileAttributes.Encrypted) == FileAttributes.Encrypted) attr += "E";
            if ((fAttr & FileAttributes.Normal) == FileAttributes.Normal) attr += "N"; //None
            return attr;
        }

        /// <summary>
        /// Builds a multipart/form-data body without copying the file. A header MemoryStream holds
        /// the boundary, a "files" part with the serialized FilesCollection and the opening of the
        /// content part. The caller's content stream follows, then a footer MemoryStream that
        /// closes the boundary, all chained by MultiStream in that order.
        /// </summary>
        private MultiStream PrepareCreateFileRequest(
            String remoteFilepath, String remoteFilename, String mysum, String originalChecksum,
            Stream deltaStream, String multipartBoundary, String windowsFilesystemName, FileInfo f, String content)
        {
            Log.LogDebug2("Vault.PrepareCreateFileRequest");
            MemoryStream inStrmHeader = new MemoryStream();
            StreamWriter fileWriter = new StreamWriter(inStrmHeader);

            fileWriter.WriteLine("--{0}", multipartBoundary);
            fileWriter.WriteLine("Content-Disposition: form-data; name=\"files\"; filename=\"files\"");
            fileWriter.WriteLine("Content-Type: application/vnd.jalvaria.dv-1.3+xml");
            fileWriter.WriteLine("");
            //files.xml
            XmlSerializer xs = new XmlSerializer(typeof(smp.FilesCollection));
            xs.Serialize(fileWriter, PrepareFileXml(remoteFilepath,
                remoteFilename, mysum, originalChecksum, windowsFilesystemName, f, content));

            fileWriter.WriteLine();
            fileWriter.WriteLine();

            //file.bin
            fileWriter.WriteLine("--{0}", multipartBoundary);
            // For a full upload, the content part is named after the file checksum and carries the
            // real file name. For a delta, it is named after originalChecksum with the file name
            // "patch".
            if (originalChecksum.Length == 0)
            {
                fileWriter.WriteLine("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"", mysum, remoteFilename);
            }
            else
            {
                fileWriter.WriteLine("Content-Disposition: form-data; name=\"{0}\"; filename=\"patch\"", originalChecksum);
            }

            fileWriter.WriteLine("Content-Type: application/vnd.jalvaria.dv-1.3+xml");
            fileWriter.WriteLine();
            // The flush moves the StreamWriter's buffered text into the MemoryStream before
            // MultiStream can read it.
            fileWriter.Flush();

            MemoryStream minStrmFooter = new MemoryStream();
            StreamWriter footerWriter = new StreamWriter(minStrmFooter);
            footerWriter.WriteLine();
            // The closing delimiter is the boundary followed by "--", as multipart/form-data
            // requires.
            footerWriter.WriteLine("--{0}--", multipartBoundary);
            footerWriter.Flush();

            return new MultiStream(new Stream[] { inStrmHeader, deltaStream, minStrmFooter },
                _chunkSize, windowsFilesystemName);
        }

        /// <summary>
        /// Uploads a whole file in one multipart request. It hashes the file first (a full read),
        /// opens it again for upload, registers every stream in _activeStreams, checks quota,
        /// posts, and deserializes the returned FilesCollection. The tracked streams are closed on
        /// both success and failure.
        /// </summary>
        public smp.FilesCollection CreateFile(string userUid, string repositoryname, string remoteFilename, 
            string remoteFilepath, string localFilePath, bool doCompress, String content)
        {
            Log.LogDebug2(String.Format("Vault.Createfile: repository: {0}, user: {1}, path {2}", repositoryname, userUid, localFilePath + "/" + remoteFilename));

            smp.FilesCollection filesUploaded = null;
            Stream stream = null;
            try
            {
                string file = remoteFilename;

                // localFilePath names a folder, and a separator is appended if missing so the file
                // name can be concatenated, e.g. "data" and "a.txt" give "data", the separator,
                // then "a.txt".
                if (!localFilePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    localFilePath += Path.DirectorySeparatorChar;
                }
                // A fresh GUID per request serves as the multipart boundary, and the same value
                // goes into both the body and the Content-Type header.
                string multipartBoundary = System.Guid.NewGuid().ToString();
                string checkSum = this.CalculateChecksum(localFilePath + file);
                // open the file passed as parameter
                // Encode the file using multipart specification
                stream = new FileStream(localFilePath + file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                lock(_activeStreamLock)
                {
                    _activeStreams.Add(stream);
                }
                FileInfo f = new FileInfo(localFilePath + file);
                MultiStream uploadstream = PrepareCreateFileRequest(
                    remoteFilepath, remoteFilename,
                    checkSum, "",
                    stream, multipartBoundary, file, f, content);
                lock(_activeStreamLock)
                {
                    _activeStreams.Add(uploadstream);
                }
                // Progress of the multipart stream is only logged, through reqStream_OnEmitRead.
                uploadstream.OnEmitRead += new MultiStream.EmitRead(reqStream_OnEmitRead);

                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    WebOperationContext context = WebOperationContext.Current;
                    SetVaultRequestHeaders(context);
                    // Set after SetVaultRequestHeaders, which would otherwise leave the vendor XML
                    // content type; the boundary here must match the one written into the body.
                    context.OutgoingRequest.ContentType = "multipart/form-data; boundary=" + multipartBoundary;

                    /* check if content length is allowed */
                    Usage usage = GetUsage(userUid, false);
                    Int64 remainingSpace = usage.allowed - usage.total;
                    // Remaining space is allowed minus total; with 100 MB allowed and 95 MB used,
                    // any upload stream longer than 5 MB is refused. The thrown
                    // DVVaultNoSpaceException is caught below and passed to
                    // IOHelper.HandleException.
                    if (uploadstream.Length > remainingSpace)
                    {
                        throw new smp.DVVaultNoSpaceException();
                    }
                    _statistics.LogEvent("CreateFile");
                    Stream responseStream = _vaultChannel.CreateFile(userUid, repositoryname, uploadstream);
                    lock(_activeStreamLock)
                    {
                        _activeStreams.Add(responseStream);
                    }
                    XmlSerializer serializer = new XmlSerializer(typeof(smp.FilesCollection));
                    filesUploaded = (smp.FilesCollection)serializer.Deserialize(responseStream);
                    Log.LogDebug0("Vault.CreateFile completed with filesUploaded.files.Length= " + filesUploaded.files.Length.ToString());
                }
                // Closes the file, the multipart stream and the response once the result has been
                // deserialized.
                CloseActiveStreams();
            }
            catch(Exception e)
            {
                CloseActiveStreams();
                filesUploaded = null;
                IOHelper.HandleException(e, "CreateFile", userUid, repositoryname, localFilePath, OnAuthChange);
            }
            return filesUploaded;
        }

        /// <summary>
        /// Uploads a file as a sequence of content chunks and then commits them. Each chunk is
        /// hashed; if the callback's saved operation at the same index has that checksum, its token
        /// is reused, otherwise the chunk is posted with CreateContent and the returned token is
        /// persisted. Finally a files document with the whole-file checksum and the comma-joined
        /// tokens is posted, and the result is a Job for 202 Accepted or a FilesCollection
        /// otherwise.
        /// </summary>
        public object CreateFileChunked(string userUid, string repositoryname, string remoteFilename, 
            string remoteFilepath, string localFilePath, bool doCompress, String content, IAsyncCallBack callback)
        {
            Log.LogDebug2(String.Format("Vault.CreatefileChunked: repository: {0}, user: {1}, path: {2}", repositoryname, userUid, localFilePath + "/" + remoteFilename));

            object ret = null;

            Stream localstream = null;
            long totalUploaded = 0;
            string file = remoteFilename;
            if (!localFilePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                localFilePath += Path.DirectorySeparatorChar;
            }

            try
            {
                FileInfo f = new FileInfo(localFilePath + file);
                long fileLength = f.Length;
                // Reports zero progress before any request, so the caller learns the total size at
                // once.
                callback.Progress(totalUploaded, fileLength);
                /* check if content length is allowed */
                Usage usage = GetUsage(userUid, false);
                Int64 remainingSpace = usage.allowed - usage.total;
                // Quota is checked against the raw file length here. The callback is told of the
                // error before the exception is thrown, and the catch below then routes it to
                // IOHelper.
                if (fileLength > remainingSpace)
                {
                    callback.Error(new DVVaultNoSpaceException());
                    throw new smp.DVVaultNoSpaceException();
                }

                // open the file passed as parameter
                localstream = new FileStream(localFilePath + file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                lock(_activeStreamLock)
                {
                    _activeStreams.Add(localstream);
                }
                var myTokens = new List<ContentToken>();
                long processed = 0;
                // A file shorter than 10 MiB is sent as one chunk of its own length. A zero-length
                // file still makes one pass with an empty chunk, after which processed (10 MiB) is
                // at least 0 and the loop ends.
                long chunkSize = Math.Min(fileLength, _chunkSize);
                // Saved operations from an earlier attempt at this upload, indexed by chunk
                // position. They are cleared only after a successful commit, so a failed upload
                // leaves them for the next call to resume from.
                List<IIoOperationEntity> ioOps = callback.Operations;
                bool hasRemainingChunks = true;
                int myTokenIndex = 0;
                while (hasRemainingChunks)
                {
                    using (new OperationContextScope(_vaultChannel as IContextChannel))
                    {
                        
                        WebOperationContext context = WebOperationContext.Current;
                        // Fills the shared buffer with this chunk; both the hash and the
                        // MemoryStream cover only its first chunkSize bytes.
                        localstream.Read(_chunkBytes, 0, (int)chunkSize);
                        var sum = CalculateChecksum(_chunkBytes, (int)chunkSize);

                        MemoryStream ms = new MemoryStream(_chunkBytes, 0, (int)chunkSize);

                        Log.LogDebug2("Vault.CreateFileChunked: preparing to upload chunk at offset: " + totalUploaded);

                        bool skipUpload = false;
                        ContentToken myToken = null;
                        // Resume check. Only the operation at this chunk's index is compared, so a
                        // chunk is skipped only when its content hash equals the one stored for
                        // the same position.
                        if ((ioOps.Count > myTokenIndex))
                        {
                            var myIoStreamOp = ioOps[myTokenIndex];
                            skipUpload = myIoStreamOp.Checksum == sum;
                            if (skipUpload)
                            {
                                myToken = new ContentToken
                                {
                                    checksum = myIoStreamOp.Checksum,
                                    size = myIoStreamOp.Size,
                                    contentToken = myIoStreamOp.Token
                                };
                                chunkSize += myIoStreamOp.Size; //Advance the bytes according to the steam token                                                                                                           
                            }
                        }

                        myTokenIndex++;
                        if (!skipUpload)
                        {
                            Stream contentTokenResponseStream = null;
                            // Network errors get five attempts in all. Each failure decrements
                            // attempts and retries after three seconds, until the fifth failure
                            // brings it to zero and rethrows. A 401 followed by successful
                            // re-authentication retries through continue, which skips the
                            // decrement.
                            int attempts = 5;
                            bool postCond = false;
                            while (!postCond)
                            {
                                // Headers, including the cookie, are stamped again on every
                                // attempt, so any change to the stored cookie since the last
                                // attempt is picked up.
                                SetVaultRequestHeaders(context);
                                try
                                {
                                    // Rewinds the chunk stream, because a failed attempt may
                                    // already have consumed part of it.
                                    ms.Seek(0, SeekOrigin.Begin);
                                    _statistics.LogEvent("CreateContent");
                                    contentTokenResponseStream = _vaultChannel.CreateContent(userUid, sum, chunkSize.ToString(), ms);
                                    // Progress counts only chunks the server accepted; skipped
                                    // chunks are not added to totalUploaded.
                                    totalUploaded += chunkSize;
                                    callback.Progress(totalUploaded, fileLength);
                                    lock (_activeStreamLock)
                                    {
                                        _activeStreams.Add(contentTokenResponseStream);
                                    }
                                    postCond = true;
                                }
                                catch (Exception ex)
                                {
                                    // Only a 401 from the server triggers re-authentication, and a
                                    // 401 that re-authentication cannot fix rethrows at once.
                                    // Every other failure falls through to the retry counter.
                                    if ((ex.InnerException != null) && (ex.InnerException is WebException))
                                    {
                                        var webEx = (WebException)ex.InnerException;
                                        var resp = webEx.Response as HttpWebResponse;
                                        if (resp != null)
                                        {
                                            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                                            {
                                                Log.LogDebug2("Vault.CreateFileChunked: authentication failure during upload - trying to reauthenticate");

                                                if (_requestAuthentication.RequestAuthentication(ex))
                                                {
                                                    Log.LogDebug2("Vault.CreateFileChunked: re-authentication success. Continuing...");
                                                    postCond = false;
                                                    continue;
                                                }
                                                else
                                                {
                                                    Log.LogDebug2("Vault.CreateFileChunked: re-authentication failed! Aborting...");
                                                    throw;
                                                }
                                            }
                                        }
                                    }
                                    if (--attempts != 0)
                                    {
                                        Log.LogWarning("Vault.CreateFileChunked: network failure during upload - retrying...");
                                        System.Threading.Thread.Sleep(3000);
                                        postCond = false;
                                    }
                                    else
                                    {
                                        throw;
                                    }
                                }
                            }
                            // The token is read from the successful attempt's response, which is
                            // still open because it sits in _activeStreams until
                            // CloseActiveStreams.
                            var ser = new XmlSerializer(typeof(ContentToken));
                            myToken = (ContentToken)ser.Deserialize(contentTokenResponseStream);
                            // Each token is persisted as soon as it arrives, which lets a later
                            // call skip this chunk by checksum.
                            callback.Persist(myTokenIndex, myToken.contentToken, myToken.checksum);
                        }
                        myTokens.Add(myToken);
                    }
                    Log.LogDebug2("Vault.CreateFileChunked: uploaded chunk");
                    // Progress through the file advances by the full 10 MiB on each pass. For a
                    // 26214400-byte (25 MiB) file, the chunks are 10485760 and 10485760; processed
                    // is then 20971520, so the last chunk is 5242880. Processed then reaches
                    // 31457280 and the loop stops after three chunks.
                    processed += _chunkSize;
                    if (processed >= fileLength)
                    {
                        Log.LogDebug2("Vault.CreateFileChunked: final chunk");
                        hasRemainingChunks = false;
                    }
                    else
                    {
                        chunkSize = Math.Min(fileLength - processed, _chunkSize);
                    }
                }

                StringBuilder sb = new StringBuilder();
                bool firstIteration = false;
                // Joins the tokens with commas in chunk order. The flag is false only before the
                // first token, so no comma leads the list: tokens t1, t2, t3 give "t1,t2,t3".
                foreach (var myToken in myTokens)
                {
                    if (firstIteration)
                    {
                        sb.Append(",");
                    }
                    else
                    {
                        firstIteration = true;
                    }
                    sb.Append(myToken.contentToken);
                }

                // The whole file is hashed again after the chunks, so the commit carries the
                // checksum of the complete content.
                String checkSum = this.CalculateChecksum(localFilePath + file);
                XNamespace ns = "http://dv.vault.example/ns/1.0";
                XNamespace dvi = "http://internal.dv.vault.example/ns/1.0";
                XNamespace dva = "http://alternate.dv.vault.example/ns/1.0";
                // The commit document is built with LINQ to XML rather than the FilesCollection
                // serializer. It holds name, parentPath, checksum and the token list under the
                // default namespace, plus two extra prefixed namespace declarations.
                XDocument xdoc = new XDocument(
                    new XElement(ns + "files",
                        new XAttribute(XNamespace.Xmlns + "a", dva),
                        new XAttribute(XNamespace.Xmlns + "dvi", dvi),
                            new XElement(ns + "file",
                                new XElement(ns + "name", remoteFilename),
                                new XElement(ns + "parentPath", remoteFilepath),
                                new XElement(ns + "checksum", checkSum),
                                new XElement(ns + "contentToken", sb.ToString()))));
                
                using (MemoryStream filesXmlStream = new MemoryStream())
                {
                    //Convert XDocument to stream                        
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Encoding = Encoding.UTF8;
                    settings.ConformanceLevel = ConformanceLevel.Document;
                    settings.Indent = true;

                    XmlWriterSettings writerSettings = new XmlWriterSettings();
                    // XmlWriter is created with default settings, whose UTF-8 encoding writes a
                    // 3-byte byte-order mark. The Seek(3) after flushing skips those bytes, so the
                    // posted body starts at the XML declaration.
                    using (XmlWriter xw = XmlWriter.Create(filesXmlStream, writerSettings))
                    {
                        xdoc.Save(xw);
                        xw.Flush();
                        filesXmlStream.Seek(3, SeekOrigin.Begin);
                    }
                    using (new OperationContextScope(_vaultChannel as IContextChannel))
                    {
                        WebOperationContext context = WebOperationContext.Current;
                        SetVaultRequestHeaders(context);
                        _statistics.LogEvent("CreateFile");
                        // Posts the commit through the same CreateFile channel operation as
                        // multipart uploads, but with the default vendor XML content type.
                        Stream responseStream = _vaultChannel.CreateFile(userUid, repositoryname, filesXmlStream);
                        XmlSerializer serializer = null;
                        // A 202 Accepted answer carries a Job, which GetJob can fetch later by its
                        // identifier, rather than the finished files, so the response type is
                        // chosen by status code.
                        if (context.IncomingResponse.StatusCode == HttpStatusCode.Accepted)
                        {
                            serializer = new XmlSerializer(typeof(smp.Job));
                        }
                        else
                        {
                            serializer = new XmlSerializer(typeof(smp.FilesCollection));
                        }
                        ret = serializer.Deserialize(responseStream);
                    }
                }
                CloseActiveStreams();
                // The saved chunk operations are cleared only here, after a successful commit.
                callback.ClearIoOperations();
            }
            catch (Exception e)
            {
                // On failure the saved operations are kept, so tokens already persisted stay
                // available to a later attempt.
                CloseActiveStreams();
                ret = null;
                IOHelper.HandleException(e, "CreateContent", userUid, repositoryname, localFilePath, OnAuthChange);
            }
            return ret;
        }

        /// <summary>
        /// The folder name and path go as form fields, so the content type is switched to
        /// form-urlencoded after the default headers are set.
        /// </summary>
        public smp.VaultFolder CreateFolder(string userUid, string repositoryname, string folderPath, string folderName)
        {
            Log.LogDebug2(String.Format("Vault.CreateFolder: {0}/{1}, repository: {2}, user: {3}", folderPath, folderName, repositoryname, userUid));
            try
            {
                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    WebOperationContext.Current.OutgoingRequest.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
                    _statistics.LogEvent("CreateFolder");
                    Stream stream = _vaultChannel.CreateFolder(userUid, repositoryname, folderName, folderPath);
                    XmlSerializer xs = new XmlSerializer(typeof(smp.VaultFolder));
                    smp.VaultFolder folder = (smp.VaultFolder)xs.Deserialize(stream);
                    return folder;
                }
            }
            catch(Exception e)
            {
                IOHelper.HandleException(e, "CreateFolder", userUid, repositoryname, folderPath + folderName, OnAuthChange);
            }
            return null;
        }

        /// <summary>
        /// Sends path and sort with fixed remaining arguments (null, "true", null, null); version
        /// is only logged.
        /// </summary>
        public smp.VaultFolder GetFolder(string userUid, string repositoryname, string path, string sort, String version)
        {
            Log.LogDebug2(String.Format("Vault.GetFolder: repository: {0}, user: {1}, path: {2}, version: {3}", repositoryname, userUid, path, version));
            try
            {
                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    _statistics.LogEvent("GetFolder");
                    Stream stream = _vaultChannel.GetFolder(userUid, repositoryname, path, null, "true", sort, null, null);
                    XmlSerializer xs = new XmlSerializer(typeof(smp.VaultFolder));
                    smp.VaultFolder folder = (smp.VaultFolder)xs.Deserialize(stream);
                    return folder;
                }
            }
            catch (Exception e)
            {
		        IOHelper.HandleException(e, "GetFolder", userUid, repositoryname, path, OnAuthChange);
            }
            return null;
        }

        /// <summary>
        /// Returns the file body as a stream. Without compression the caller gets the live response
        /// stream and must dispose it. With compression the body is fully decompressed into a
        /// MemoryStream rewound to position 0.
        /// </summary>
        public Stream DownloadFile(string userUid, string repositoryname, string remoteFilePath, string remoteFileName, String version, bool doCompressed)
        {
            // Adds a slash only when remoteFilePath lacks one, so "/docs" and "/docs/" with
            // "a.txt" both give "/docs/a.txt".
            string path = remoteFilePath + (remoteFilePath.EndsWith("/")?"":"/") + remoteFileName;
            Log.LogDebug2(String.Format("Vault.DownloadFile: {0}, repository: {1}, user: {2}, file_path: {3}, version: {4}", path, repositoryname, userUid, path, version));
            try
            {
                Stream ret = null;
                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    if (doCompressed)
                    {
                        WebOperationContext webCon = WebOperationContext.Current;
                        // Requests gzip. Whenever this header is sent, the body is treated as
                        // compressed and unpacked below, so the header and the GZipStream must
                        // stay paired.
                        webCon.OutgoingRequest.Headers.Add("Accept-Encoding: gzip");
                        webCon.OutgoingRequest.Accept = "application/vnd.jalvaria.dv-1.3+xml";
                    }
                    _statistics.LogEvent("GetFileContent");
                    ret = _vaultChannel.GetFileContent(userUid, repositoryname, path, null);                                    
                }

                if (doCompressed)
                {
                    MemoryStream decompressed = null;
                    Log.LogDebug2("Decompressing..");
                    var gzip = new System.IO.Compression.GZipStream(ret, System.IO.Compression.CompressionMode.Decompress);
                    byte[] buffer = new byte[1024];
                    decompressed = new MemoryStream();

                    int n;
                    // Copies 1024 bytes at a time until Read returns 0, so the whole decompressed
                    // file is held in memory before it is returned.
                    while ((n = gzip.Read(buffer, 0, 1024)) != 0)
                    {
                        decompressed.Write(buffer, 0, n);
                    }
                    // Rewound so the caller reads from the first byte.
                    decompressed.Seek(0, SeekOrigin.Begin);
                    Log.LogDebug2("Stream unzip successful");
                    gzip.Close();
                    return decompressed;
                }
                else
                {
                    return ret;
                }
            }
            catch (Exception e)
            {
                Log.LogError(String.Format("Vault.DownloadFile: {0} failed: {1}", path, e.Message));
                IOHelper.HandleException(e, "DownloadFile", userUid, repositoryname, path, OnAuthChange);
            }
            return null;
        }

        /// <summary>
        /// Returns the account's usage, whose allowed and total fields drive the upload quota
        /// checks. Web failures go to IOHelper.HandleWebException with testAuth as text, and if
        /// that handler returns, the result is null. Any other failure becomes a
        /// DVAuthenticationException.
        /// </summary>
        public smp.Usage GetUsage(string lcid, bool testAuth)
        {
            smp.Usage usage = null;
            try
            {
                Log.LogDebug2("GetUsage");
                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    _statistics.LogEvent("GetUserUsage");
                    Stream stream = _vaultChannel.GetUserUsage(lcid);
                    XmlSerializer xs = new XmlSerializer(typeof(smp.Usage));
                    usage = (smp.Usage)xs.Deserialize(stream);
                }
            }
            catch (Exception exception)
            {
                if (exception.InnerException is WebException)
                {
                    IOHelper.HandleWebException((WebException)exception.InnerException, "GetUsage", lcid, testAuth.ToString(), null, OnAuthChange);
                }
                else
                {
                    Log.LogError("GetUsage Exception: " + exception.Message);
                    throw new DVAuthenticationException("GetUsage Exception: " + exception.Message, exception);
                }
            }
            return usage;
        }

        /// <summary>
        /// Closes every stream registered by any upload on this instance and empties the list,
        /// holding the same lock that guards additions.
        /// </summary>
        public void CloseActiveStreams()
        {
            lock(_activeStreamLock)
            {
                Log.LogDebug0("Closing active streams");
                foreach (Stream s in _activeStreams)
                {
                    s.Close();
                }
                _activeStreams.Clear();
            }
        }

        #endregion
        #region  private functions

        #region Cookie processing

        /// <summary>
        /// Reads the Set-Cookie header of the response just received in the current
        /// OperationContext. When present, it replaces the stored cookie with the whole header
        /// value; responses without it leave the cookie unchanged.
        /// </summary>
        private void CheckResponseCookie()
        {
            HttpResponseMessageProperty httpResponse = (HttpResponseMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpResponseMessageProperty.Name];
            string cookie = httpResponse.Headers.Get("Set-Cookie");
            if (cookie != null)
            {
                Log.LogInformation("Updating Cookie");
                _cookie = cookie;
            }
        }

        /// <summary>
        /// Sends headers only for a cookie starting with "NWB=". The value up to the first ';', or
        /// to the end, becomes the token: "NWB=abc; Path=/" gives end 7 and token "abc", producing
        /// NWB token="abc"; authVersion="1.0" in Authorization, while the full cookie string goes
        /// in the Cookie header. Any other non-null cookie sends neither header.
        /// </summary>
        internal void SetCookie(WebOperationContext context)
        {
            if (_cookie != null)
            {
                string cookieCopy = _cookie;
                int index = cookieCopy.IndexOf("NWB=");
                if (index == 0)
                {
                    StringBuilder auth = new StringBuilder();
                    int end = _cookie.IndexOf(";");
                    if (end < 0)
                    {
                        end = cookieCopy.Length;
                    }
                    auth.Append("NWB token=\"");
                    auth.Append(cookieCopy.Substring(4, end - 4));
                    auth.Append("\"; authVersion=\"1.0\"");
                    context.OutgoingRequest.Headers.Set(HttpRequestHeader.Authorization, auth.ToString());
                    context.OutgoingRequest.Headers.Set(HttpRequestHeader.Cookie, _cookie);
                }
            }
            else
            {
                Log.LogWarning("Empty cookie detected");
            }
        }

        #endregion
        /// <summary>
        /// Sets the common headers on the current outgoing request, ending with the cookie. It must
        /// run inside the operation's OperationContextScope and before the channel call; callers
        /// that need another content type override it afterwards.
        /// </summary>
        private void SetVaultRequestHeaders(WebOperationContext context)
        {
            context.OutgoingRequest.UserAgent = _configuration.GetUserAgent();
            context.OutgoingRequest.Headers.Set("X-Client-Platform", _configuration.GetClientPlatform());
            context.OutgoingRequest.Headers.Set("X-Client-Identifier", _configuration.GetClientIdentifier());
            // The scope service value is sent under two header names.
            context.OutgoingRequest.Headers.Set("X-Scope-Service", _configuration.GetScopeService());
            context.OutgoingRequest.Headers.Set("X-Service-Identifier", _configuration.GetScopeService());
            context.OutgoingRequest.ContentType = "application/vnd.jalvaria.dv-1.3+xml";
            context.OutgoingRequest.Accept = "application/vnd.jalvaria.dv-1.3+xml";

            SetCookie(context);
        }

        /// <summary>
        /// MultiStream read callback that only logs bytes sent against the total, tagged with the
        /// file name given to MultiStream.
        /// </summary>
        private void reqStream_OnEmitRead(long read, long size, string tag)
        {
            Log.LogDebug2(tag + " - uploaded: " + read + " bytes of " + size);
        }

        #endregion
        #region DV Functions for integration tests
        /// <summary>
        /// Integration-test helper that authenticates with an account name and password and returns
        /// the UserAuth. Web failures go to HandleWebException; others become
        /// DVAuthenticationException.
        /// </summary>
        public JalvaRia.Common.UserAuth TESTAuthenticateUser(string accountName, string password)
        {
            JalvaRia.Common.UserAuth userAuth = null;
            try
            {
                Log.LogDebug2("TESTAuthenticateUser");
                using (var scope = new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    _statistics.LogEvent("TESTAuthenticateUser");
                    Stream stream = _vaultChannel.TESTAuthenticateUser(accountName, password);
                    XmlSerializer xs = new XmlSerializer(typeof(JalvaRia.Common.UserAuth));
                    userAuth = (JalvaRia.Common.UserAuth)xs.Deserialize(stream);
                }
                return userAuth;
            }
            catch (Exception e)
            {
                if (e.InnerException is WebException)
                {
                    IOHelper.HandleWebException((WebException)e.InnerException, "TESTAuthenticateUser", accountName, password, null, OnAuthChange);
                }
                else
                {
                    Log.LogError("TESTAuthenticateUser Exception: " + e.Message);
                    throw new DVAuthenticationException("TESTAuthenticateUser Exception: " + e.Message, e);
                }
            }
            return null;
        }

        /// <summary>
        /// Paging arguments are sent as strings, and failures go to HandleException, leaving the
        /// result null.
        /// </summary>
        public smp.UserCollection TESTListUsers(int start, int size)
        {
            smp.UserCollection users = null;
            try
            {
                Log.LogDebug2("TESTListUsers");
                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    _statistics.LogEvent("TESTListUsers");
                    Stream stream = _vaultChannel.TESTListUsers(start.ToString(), size.ToString());
                    XmlSerializer xs = new XmlSerializer(typeof(smp.UserCollection));
                    users = (smp.UserCollection)xs.Deserialize(stream);
                }
            }
            catch (Exception e)
            {
                IOHelper.HandleException(e, "TESTListUsers", null, null, null, OnAuthChange);
            }
            return users;
        }

        public smp.VaultUser TESTCreateUser(String accountName, string pwd, string phone_number, string first_name, string last_name, string email, string notificationmethod)
        {
            try
            {
                Log.LogDebug2(String.Format("TESTCreateUser user: {0}, phone {1}, name: {2} {3}",
                    accountName, phone_number, first_name, last_name));
                // The length rule is checked before any request. The DVException it throws is
                // caught by the handler below and treated like a server error.
                if (pwd.Length < 8)
                {
                    throw new DVException("Password has to be at least 8 characters long");
                }
                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    _statistics.LogEvent("TESTCreateUser");
                    Stream stream = _vaultChannel.TESTCreateUser(accountName, pwd, phone_number, email, first_name, last_name, notificationmethod);
                    XmlSerializer xs = new XmlSerializer(typeof(VaultUser));
                    VaultUser user = (VaultUser)xs.Deserialize(stream);
                    return user;
                }
            }
            catch(Exception e)
            {
                IOHelper.HandleException(e, "TESTCreateUser", accountName, null, null, OnAuthChange);
            }
            return null;
        }

        /// <summary>
        /// Deletes a test account; nothing is returned, so failures show only through
        /// HandleException.
        /// </summary>
        public void TESTDeleteUser(string accountName)
        {
            try
            {
                Log.LogDebug2("TESTDeleteUser " + accountName);
                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    _statistics.LogEvent("TESTDeleteUser");
                    _vaultChannel.TESTDeleteUser(accountName);
                }
            }
			catch (Exception e)
			{
		        IOHelper.HandleException(e, "TESTDeleteUser", accountName, null, null, OnAuthChange);
			}
        }

        /// <summary>
        /// Reads a test account's details into a VaultUser, or returns null after a handled
        /// failure.
        /// </summary>
        public smp.VaultUser TESTGetUserDetails(String accountName)
        {
            try
            {
                Log.LogDebug2("TESTGetUserDetails " + accountName);
                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    _statistics.LogEvent("TESTGetUserDetails");
                    Stream stream = _vaultChannel.TESTGetUserDetails(accountName);
                    XmlSerializer xs = new XmlSerializer(typeof(smp.VaultUser));
                    smp.VaultUser user = (smp.VaultUser)xs.Deserialize(stream);
                    return user;
                }
            }
            catch (Exception e)
            {
		        IOHelper.HandleException(e, "TESTGetUserDetails", accountName, null, null, OnAuthChange);
            }
            return null;
        }

        public void TESTUpdateUser(string userUid, string accountName, string password, string phone,
            string email, string firstName, String lastName, String notificationMethod, String accountStatus)
        {
            try
            {
                Log.LogDebug2(String.Format("TESTUpdateUser {0}. first name={1}, last name ={2}", accountName, firstName, lastName));
                // Here a non-web exception, including this DVException, is logged and rethrown
                // unchanged instead of going to HandleException.
                if (password.Length < 8)
                {
                    throw new DVException("Password has to be at least 8 characters long.");
                }
                using (new OperationContextScope(_vaultChannel as IContextChannel))
                {
                    SetVaultRequestHeaders(WebOperationContext.Current);
                    _statistics.LogEvent("TESTUpdateUser");
                    _vaultChannel.TESTUpdateUser(userUid, accountName, password, phone,
                        email, firstName, lastName, notificationMethod, accountStatus);
                }
            }
            catch (Exception e)
            {
                if (e.InnerException is WebException)
                {
                    WebException web = e.InnerException as WebException;
                    IOHelper.HandleWebException(web, "TESTUpdateUser",
                        accountName, null, null, OnAuthChange);
                }
                else
                {
                    Log.LogError("TESTUpdateUser Exception: " + e.Message);
                    throw;
                }
            }
        }
        #endregion        
    }
}
