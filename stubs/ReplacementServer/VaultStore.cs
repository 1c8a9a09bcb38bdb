// Stand-in for the vault server: the storage part of ReplacementServer (the config and auth parts are in Program.cs).
// Routes under dv/ ({lcid} is the one the auth part hands out; every call needs its NWB token):
//   GET    user/{lcid}                                          <user> with usage
//   GET    user/{lcid}/usage                                    <usage>: bytes of live files against --allowance
//   POST   user/{lcid}/content?checksum=&size=                  raw chunk -> <content> with a contentToken
//   GET    user/{lcid}/job?uid=                                 <job>, status running, success or error
//   GET    user/{lcid}/repository                               <repositories>
//   POST   user/{lcid}/repository?name=                         <repository> (the existing one if present)
//   GET    user/{lcid}/repository/{repo}                        <repository>; lastModified advances on every change
//   POST   user/{lcid}/repository/{repo}/folder?name=&path=     <folder> (the existing one if present)
//   GET    user/{lcid}/repository/{repo}/folder?path=&showDeleted=  <folder> with its subfolders and files
//   DELETE user/{lcid}/repository/{repo}/folder?path=&purge=    204
//   POST   user/{lcid}/repository/{repo}/file                   multipart/form-data -> <files> (small upload)
//                                                               any other type: XML naming content tokens -> 202 <job>
//   GET    user/{lcid}/repository/{repo}/file?path=&showDeleted=    <file>
//   DELETE user/{lcid}/repository/{repo}/file?path=&purge=      204
//   GET    user/{lcid}/repository/{repo}/file/content?path=     the file's bytes
//   POST   user/{lcid}/repository/{repo}/operations/move?source=&destination=  <file> or <folder>, as the source is
// Checksums are lower-case hex SHA-256 and are checked against the bytes received. Missing parent folders are
// created by uploads, folder creation and moves. A delete without purge keeps the entry, marked deleted, so
// showDeleted=true lists it; purge removes it. Every change sets versionCreated of the entry and its parent
// folders and the repository's lastModified to the same new time.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace ReplacementServer
{
    /// <summary>
    /// A repository as kept in state.xml.
    /// </summary>
    public class StoredRepository
    {
        public string Name;
        public long LastModified;
    }

    /// <summary>
    /// A folder or file as kept in state.xml; a file's bytes are blobs/{Checksum}.
    /// </summary>
    public class StoredNode
    {
        public string Repository;
        public string Path;
        public bool IsFolder;
        public string Checksum;
        public long Size;
        public long Version;
        public bool Deleted;
        public string WinName;
        public string WinAttributes;
    }

    /// <summary>
    /// Everything kept in state.xml.
    /// </summary>
    public class StoredState
    {
        public List<StoredRepository> Repositories = new List<StoredRepository>();
        public List<StoredNode> Nodes = new List<StoredNode>();
    }

    /// <summary>
    /// The vault: repositories, folders and files of the one account, stored in the data folder.
    /// </summary>
    internal sealed class VaultStore
    {
        #region Fields

        private static readonly XNamespace Dv = "http://dv.jalvaria.com/ns/1.0";
        private const string XmlType = "application/vnd.jalvaria.dv-1.3+xml";
        private readonly object _gate = new object();
        private readonly Dictionary<string, string> _jobs = new Dictionary<string, string>();
        private readonly string _data;
        private readonly string _vaultUrl;
        private readonly string _lcid;
        private readonly string _accountName;
        private readonly long _allowance;
        private readonly StoredState _state;

        #endregion

        #region Construct

        /// <summary>
        /// Loads state.xml (if any) and makes sure the given repository exists.
        /// </summary>
        /// <param name="data">The data folder.</param>
        /// <param name="vaultUrl">The vault base URL, ending in /.</param>
        /// <param name="lcid">The account's id in vault paths.</param>
        /// <param name="accountName">The account's user name.</param>
        /// <param name="allowance">Bytes the account may store.</param>
        /// <param name="repository">A repository to create if missing; empty for none.</param>
        public VaultStore(string data, string vaultUrl, string lcid, string accountName, long allowance, string repository)
        {
            _data = data;
            _vaultUrl = vaultUrl;
            _lcid = lcid;
            _accountName = accountName;
            _allowance = allowance;
            Directory.CreateDirectory(Path.Combine(data, "blobs"));
            Directory.CreateDirectory(Path.Combine(data, "chunks"));
            string file = Path.Combine(data, "state.xml");
            if (File.Exists(file))
            {
                using (FileStream stream = File.OpenRead(file))
                {
                    _state = (StoredState)new XmlSerializer(typeof(StoredState)).Deserialize(stream);
                }
            }
            else
            {
                _state = new StoredState();
            }
            if (!string.IsNullOrEmpty(repository))
            {
                lock (_gate)
                {
                    AddRepository(repository);
                    Save();
                }
            }
        }

        #endregion

        #region Dispatch

        /// <summary>
        /// Answers one vault request (the token has been checked).
        /// </summary>
        /// <param name="method">HTTP method.</param>
        /// <param name="s">Decoded path segments after dv/.</param>
        /// <param name="q">Decoded query values.</param>
        /// <param name="request">The request, for its body.</param>
        /// <returns>The reply.</returns>
        public Reply Handle(string method, string[] s, Dictionary<string, string> q, HttpListenerRequest request)
        {
            if (s.Length < 2 || s[0] != "user")
            {
                throw new HttpError(404, "No such resource");
            }
            if (s[1] != _lcid)
            {
                throw new HttpError(403, "Not this account's vault");
            }
            string[] rest = s.Skip(2).ToArray();
            string repoName = rest.Length > 1 && rest[0] == "repository" ? rest[1] : null;
            if (repoName != null)
            {
                rest[1] = "*";
            }
            string route = method + " " + string.Join("/", rest);
            if (route == "POST content")
            {
                return CreateContent(q, request.InputStream);
            }
            if (route == "POST repository/*/file")
            {
                return CreateFile(repoName, request);
            }
            lock (_gate)
            {
                StoredRepository repo = repoName == null ? null : FindRepository(repoName);
                bool showDeleted = Flag(q, "showDeleted");
                switch (route)
                {
                    case "GET ":
                        return Xml(UserXml());
                    case "GET usage":
                        return Xml(UsageXml());
                    case "GET job":
                        return Xml(JobXml(Required(q, "uid")));
                    case "GET repository":
                        return Xml(new XElement(Dv + "repositories", _state.Repositories.Select(RepositoryXml)));
                    case "POST repository":
                        repo = AddRepository(Required(q, "name"));
                        Save();
                        return Xml(RepositoryXml(repo));
                    case "GET repository/*":
                        return Xml(RepositoryXml(repo));
                    case "POST repository/*/folder":
                        StoredNode folder = EnsureFolder(repo, Norm(Required(q, "path") + "/" + Required(q, "name")));
                        Save();
                        return Xml(FolderXml(repo, folder, false, false));
                    case "GET repository/*/folder":
                        return Xml(FolderXml(repo, Existing(repo, Required(q, "path"), true, showDeleted), true, showDeleted));
                    case "GET repository/*/file":
                        return Xml(FileXml(repo, Existing(repo, Required(q, "path"), false, showDeleted)));
                    case "GET repository/*/file/content":
                        return new Reply { FilePath = BlobPath(Existing(repo, Required(q, "path"), false, false).Checksum), ContentType = "application/octet-stream" };
                    case "DELETE repository/*/folder":
                    case "DELETE repository/*/file":
                        Delete(repo, Existing(repo, Required(q, "path"), route.EndsWith("folder"), Flag(q, "purge")), Flag(q, "purge"));
                        return new Reply { Status = 204 };
                    case "POST repository/*/operations/move":
                        return Xml(Move(repo, Norm(Required(q, "source")), Norm(Required(q, "destination"))));
                }
            }
            throw new HttpError(404, "No such resource");
        }

        #endregion

        #region Uploads

        /// <summary>
        /// Stores one uploaded chunk under a new content token after checking its size and checksum.
        /// </summary>
        private Reply CreateContent(Dictionary<string, string> q, Stream body)
        {
            string token = Guid.NewGuid().ToString("N");
            string temp = ChunkPath(token) + ".tmp";
            long length;
            string sum = WriteHashed(temp, output => body.CopyTo(output), out length);
            if (length != long.Parse(Required(q, "size")) || sum != Required(q, "checksum").ToLowerInvariant())
            {
                File.Delete(temp);
                throw new HttpError(400, "Chunk size or checksum does not match");
            }
            File.Move(temp, ChunkPath(token));
            return Xml(new XElement(Dv + "content", new XElement(Dv + "contentToken", token),
                new XElement(Dv + "checksum", sum), new XElement(Dv + "size", length)));
        }

        /// <summary>
        /// Creates or replaces a file: from a multipart body (files XML + bytes), or from an XML body
        /// naming content tokens, which a background job assembles (202 + job).
        /// </summary>
        private Reply CreateFile(string repoName, HttpListenerRequest request)
        {
            byte[] body;
            using (MemoryStream memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }
            string type = request.ContentType ?? "";
            if (!type.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
            {
                XElement described = Child(ParseXml(body, 0, body.Length), "file");
                string[] tokens = (Value(described, "contentToken") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length == 0 || tokens.Any(t => !t.All(char.IsLetterOrDigit) || !File.Exists(ChunkPath(t))))
                {
                    throw new HttpError(400, "Unknown content token");
                }
                lock (_gate)
                {
                    FindRepository(repoName);
                }
                string uid = Guid.NewGuid().ToString("N");
                lock (_jobs)
                {
                    _jobs[uid] = "running";
                }
                ThreadPool.QueueUserWorkItem(state => Assemble(uid, repoName, described, tokens));
                return Xml(JobXml(uid), 202);
            }

            string boundary = type.Substring(type.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase) + 9).Split(';')[0].Trim(' ', '"');
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            int at = IndexOf(body, delimiter, 0);
            if (at < 0 || at + delimiter.Length >= body.Length)
            {
                throw new HttpError(400, "No multipart boundary in the body");
            }
            byte[] newline = body[at + delimiter.Length] == '\r' ? new byte[] { 13, 10 } : new byte[] { 10 };
            XElement file = null;
            byte[] content = null;
            while (at + delimiter.Length + 1 < body.Length && body[at + delimiter.Length] != '-')
            {
                int start = at + delimiter.Length + newline.Length;
                int next = IndexOf(body, delimiter, start);
                int headerEnd = IndexOf(body, newline.Concat(newline).ToArray(), start);
                if (next < 0 || headerEnd < 0 || headerEnd > next)
                {
                    throw new HttpError(400, "Malformed multipart body");
                }
                int dataStart = headerEnd + 2 * newline.Length;
                int dataEnd = Math.Max(dataStart, next - newline.Length);
                if (Encoding.ASCII.GetString(body, start, headerEnd - start).Contains("name=\"files\""))
                {
                    file = Child(ParseXml(body, dataStart, dataEnd - dataStart), "file");
                }
                else
                {
                    content = new byte[dataEnd - dataStart];
                    Array.Copy(body, dataStart, content, 0, content.Length);
                }
                at = next;
            }
            if (file == null || content == null)
            {
                throw new HttpError(400, "The multipart body needs the files part and the content part");
            }
            string temp = Path.Combine(_data, "chunks", Guid.NewGuid().ToString("N") + ".tmp");
            long length;
            string sum = WriteHashed(temp, output => output.Write(content, 0, content.Length), out length);
            try
            {
                if (!string.IsNullOrEmpty(Value(file, "checksum")) && Value(file, "checksum").ToLowerInvariant() != sum)
                {
                    throw new HttpError(400, "Checksum does not match the content");
                }
                lock (_gate)
                {
                    StoredRepository repo = FindRepository(repoName);
                    StoredNode node = PutFile(repo, file, temp, sum, length);
                    return Xml(new XElement(Dv + "files", FileXml(repo, node)));
                }
            }
            finally
            {
                File.Delete(temp);
            }
        }

        /// <summary>
        /// The background job of a chunked upload: joins the chunks, checks the checksum, stores the file.
        /// </summary>
        private void Assemble(string uid, string repoName, XElement described, string[] tokens)
        {
            string status = "error";
            string temp = Path.Combine(_data, "chunks", uid + ".tmp");
            try
            {
                long length;
                string sum = WriteHashed(temp, output =>
                {
                    foreach (string token in tokens)
                    {
                        using (FileStream chunk = File.OpenRead(ChunkPath(token)))
                        {
                            chunk.CopyTo(output);
                        }
                    }
                }, out length);
                if (string.IsNullOrEmpty(Value(described, "checksum")) || Value(described, "checksum").ToLowerInvariant() == sum)
                {
                    lock (_gate)
                    {
                        PutFile(FindRepository(repoName), described, temp, sum, length);
                    }
                    foreach (string token in tokens)
                    {
                        File.Delete(ChunkPath(token));
                    }
                    status = "success";
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Job " + uid + " failed: " + e.Message);
            }
            finally
            {
                File.Delete(temp);
                lock (_jobs)
                {
                    _jobs[uid] = status;
                }
                Console.WriteLine("Job {0}: {1}", uid, status);
            }
        }

        /// <summary>
        /// Stores a file's bytes (temp, already hashed) and its entry, within the allowance. Call under _gate.
        /// </summary>
        private StoredNode PutFile(StoredRepository repo, XElement described, string temp, string sum, long length)
        {
            string path = Norm(Value(described, "parentPath") + "/" + Value(described, "name"));
            if (path == "/")
            {
                throw new HttpError(400, "A file needs a name");
            }
            StoredNode node = Find(repo, path);
            if (node != null && node.IsFolder && !node.Deleted)
            {
                throw new HttpError(400, path + " is a folder");
            }
            long replaced = node != null && !node.IsFolder && !node.Deleted ? node.Size : 0;
            if (UsedBytes() - replaced + length > _allowance)
            {
                throw new HttpError(413, "The allowance is used up");
            }
            EnsureFolder(repo, ParentOf(path));
            if (node == null)
            {
                node = new StoredNode { Repository = repo.Name, Path = path };
                _state.Nodes.Add(node);
            }
            if (!File.Exists(BlobPath(sum)))
            {
                File.Copy(temp, BlobPath(sum));
            }
            node.IsFolder = false;
            node.Deleted = false;
            node.Checksum = sum;
            node.Size = length;
            foreach (XElement custom in described.Elements().Where(e => e.Name.LocalName == "customAttribute"))
            {
                if ((string)custom.Attribute("name") == "win-name")
                {
                    node.WinName = custom.Value;
                }
                else if ((string)custom.Attribute("name") == "win-attributes")
                {
                    node.WinAttributes = custom.Value;
                }
            }
            Touch(repo, path);
            Save();
            return node;
        }

        #endregion

        #region Tree changes (call under _gate)

        /// <summary>
        /// Returns the repository, creating it with its root folder when missing.
        /// </summary>
        private StoredRepository AddRepository(string name)
        {
            StoredRepository repo = _state.Repositories.FirstOrDefault(r => r.Name == name);
            if (repo == null)
            {
                repo = new StoredRepository { Name = name };
                _state.Repositories.Add(repo);
                _state.Nodes.Add(new StoredNode { Repository = name, Path = "/", IsFolder = true });
                Touch(repo, "/");
            }
            return repo;
        }

        /// <summary>
        /// Returns the live folder at path, creating (or undeleting) it and its parents.
        /// </summary>
        private StoredNode EnsureFolder(StoredRepository repo, string path)
        {
            StoredNode node = Find(repo, path);
            if (node != null && !node.Deleted)
            {
                if (!node.IsFolder)
                {
                    throw new HttpError(400, path + " is a file");
                }
                return node;
            }
            if (path != "/")
            {
                EnsureFolder(repo, ParentOf(path));
            }
            if (node == null)
            {
                node = new StoredNode { Repository = repo.Name, Path = path };
                _state.Nodes.Add(node);
            }
            node.IsFolder = true;
            node.Deleted = false;
            node.Checksum = null;
            node.Size = 0;
            Touch(repo, path);
            return node;
        }

        /// <summary>
        /// Marks an entry and everything under it deleted, or removes them when purging.
        /// </summary>
        private void Delete(StoredRepository repo, StoredNode node, bool purge)
        {
            if (node.Path == "/")
            {
                throw new HttpError(400, "The root folder cannot be deleted");
            }
            List<StoredNode> affected = Subtree(repo, node.Path).ToList();
            long now = Touch(repo, node.Path);
            foreach (StoredNode n in affected)
            {
                if (purge)
                {
                    _state.Nodes.Remove(n);
                }
                else
                {
                    n.Deleted = true;
                    n.Version = now;
                }
            }
            Save();
        }

        /// <summary>
        /// Moves or renames a file or folder (with its content). A file replaces a file at the destination.
        /// </summary>
        private XElement Move(StoredRepository repo, string source, string destination)
        {
            StoredNode node = Find(repo, source);
            if (node == null || node.Deleted)
            {
                throw new HttpError(404, "No such file or folder: " + source);
            }
            if (source == "/" || destination == "/" || IsUnder(destination, source))
            {
                throw new HttpError(400, "Cannot move " + source + " to " + destination);
            }
            if (source != destination)
            {
                StoredNode target = Find(repo, destination);
                if (target != null && !target.Deleted && (node.IsFolder || target.IsFolder))
                {
                    throw new HttpError(400, destination + " exists");
                }
                foreach (StoredNode n in Subtree(repo, destination).ToList())
                {
                    _state.Nodes.Remove(n);
                }
                EnsureFolder(repo, ParentOf(destination));
                Touch(repo, source);
                foreach (StoredNode n in Subtree(repo, source).ToList())
                {
                    n.Path = destination + n.Path.Substring(source.Length);
                }
                Touch(repo, destination);
                Save();
            }
            return node.IsFolder ? FolderXml(repo, node, false, false) : FileXml(repo, node);
        }

        /// <summary>
        /// Sets a new time (later than any before) on the repository and on the entry at path and its parent folders.
        /// </summary>
        /// <returns>The new time in ticks.</returns>
        private long Touch(StoredRepository repo, string path)
        {
            long now = Math.Max(DateTime.UtcNow.Ticks / 10000 * 10000, repo.LastModified + 10000);
            repo.LastModified = now;
            for (string p = path; p != null; p = p == "/" ? null : ParentOf(p))
            {
                StoredNode node = Find(repo, p);
                if (node != null)
                {
                    node.Version = now;
                }
            }
            return now;
        }

        /// <summary>
        /// Writes state.xml and removes blobs no entry refers to any more.
        /// </summary>
        private void Save()
        {
            string file = Path.Combine(_data, "state.xml");
            using (FileStream stream = File.Create(file + ".tmp"))
            {
                new XmlSerializer(typeof(StoredState)).Serialize(stream, _state);
            }
            if (File.Exists(file))
            {
                File.Replace(file + ".tmp", file, null);
            }
            else
            {
                File.Move(file + ".tmp", file);
            }
            HashSet<string> used = new HashSet<string>(_state.Nodes.Where(n => !n.IsFolder).Select(n => n.Checksum));
            foreach (string blob in Directory.GetFiles(Path.Combine(_data, "blobs")))
            {
                if (!used.Contains(Path.GetFileName(blob)))
                {
                    File.Delete(blob);
                }
            }
        }

        #endregion

        #region Lookups (call under _gate)

        /// <summary>
        /// The repository of that name, or 404.
        /// </summary>
        private StoredRepository FindRepository(string name)
        {
            StoredRepository repo = _state.Repositories.FirstOrDefault(r => r.Name == name);
            if (repo == null)
            {
                throw new HttpError(404, "No such repository: " + name);
            }
            return repo;
        }

        /// <summary>
        /// The entry at a normalised path, or null.
        /// </summary>
        private StoredNode Find(StoredRepository repo, string path)
        {
            return _state.Nodes.FirstOrDefault(n => n.Repository == repo.Name && n.Path == path);
        }

        /// <summary>
        /// The entry at path and everything under it.
        /// </summary>
        private IEnumerable<StoredNode> Subtree(StoredRepository repo, string path)
        {
            return _state.Nodes.Where(n => n.Repository == repo.Name && (n.Path == path || IsUnder(n.Path, path)));
        }

        /// <summary>
        /// The folder or file at path, or 404 when missing, of the other kind, or deleted (unless showDeleted).
        /// </summary>
        private StoredNode Existing(StoredRepository repo, string path, bool folder, bool showDeleted)
        {
            StoredNode node = Find(repo, Norm(path));
            if (node == null || node.IsFolder != folder || (node.Deleted && !showDeleted))
            {
                throw new HttpError(404, "No such " + (folder ? "folder: " : "file: ") + Norm(path));
            }
            return node;
        }

        /// <summary>
        /// Bytes of all live files of the account.
        /// </summary>
        private long UsedBytes()
        {
            return _state.Nodes.Where(n => !n.IsFolder && !n.Deleted).Sum(n => n.Size);
        }

        #endregion

        #region XML answers

        /// <summary>
        /// &lt;usage&gt;: the allowance and the bytes of live files.
        /// </summary>
        private XElement UsageXml()
        {
            return new XElement(Dv + "usage", new XElement(Dv + "allowed", _allowance), new XElement(Dv + "total", UsedBytes()));
        }

        /// <summary>
        /// &lt;user&gt;: the account with its usage.
        /// </summary>
        private XElement UserXml()
        {
            return new XElement(Dv + "user", new XElement(Dv + "uid", _lcid), new XElement(Dv + "accountName", _accountName),
                new XElement(Dv + "accountStatus", "Active"), new XElement(Dv + "serviceLevel", "STANDARD"),
                new XElement(Dv + "repositoryCount", _state.Repositories.Count), UsageXml());
        }

        /// <summary>
        /// &lt;repository&gt;: name, bytes of live files, lastModified.
        /// </summary>
        private XElement RepositoryXml(StoredRepository repo)
        {
            return new XElement(Dv + "repository", new XElement(Dv + "name", repo.Name),
                new XElement(Dv + "totalUsage", Subtree(repo, "/").Where(n => !n.IsFolder && !n.Deleted).Sum(n => n.Size)),
                new XElement(Dv + "lastModified", Date(repo.LastModified)));
        }

        /// <summary>
        /// &lt;job&gt; of an assembly job, or 404.
        /// </summary>
        private XElement JobXml(string uid)
        {
            string status;
            lock (_jobs)
            {
                if (!_jobs.TryGetValue(uid, out status))
                {
                    throw new HttpError(404, "No such job: " + uid);
                }
            }
            return new XElement(Dv + "job", new XElement(Dv + "link", new XAttribute("rel", "self"), _vaultUrl + "user/" + _lcid + "/job?uid=" + uid),
                new XElement(Dv + "uid", uid), new XElement(Dv + "status", status));
        }

        /// <summary>
        /// &lt;file&gt; with its custom attributes and a link to its content.
        /// </summary>
        private XElement FileXml(StoredRepository repo, StoredNode n)
        {
            XElement file = new XElement(Dv + "file", new XElement(Dv + "name", NameOf(n.Path)),
                new XElement(Dv + "parentPath", ParentOf(n.Path)), new XElement(Dv + "checksum", n.Checksum));
            if (n.WinName != null)
            {
                file.Add(new XElement(Dv + "customAttribute", new XAttribute("name", "win-name"), n.WinName));
            }
            if (n.WinAttributes != null)
            {
                file.Add(new XElement(Dv + "customAttribute", new XAttribute("name", "win-attributes"), n.WinAttributes));
            }
            file.Add(new XElement(Dv + "size", n.Size), new XElement(Dv + "customAttributesChanged", false),
                new XElement(Dv + "contentChanged", false), new XElement(Dv + "versionCreated", Date(n.Version)),
                new XElement(Dv + "deleted", n.Deleted),
                new XElement(Dv + "link", new XAttribute("rel", "content"), new XAttribute("href", _vaultUrl + "user/" + _lcid + "/repository/"
                    + Uri.EscapeDataString(repo.Name) + "/file/content?path=" + Uri.EscapeDataString(n.Path))));
            return file;
        }

        /// <summary>
        /// &lt;folder&gt;, with its direct subfolders and files when children is set.
        /// </summary>
        private XElement FolderXml(StoredRepository repo, StoredNode n, bool children, bool showDeleted)
        {
            XElement folder = new XElement(Dv + "folder", new XElement(Dv + "name", NameOf(n.Path)));
            if (n.Path != "/")
            {
                folder.Add(new XElement(Dv + "parentPath", ParentOf(n.Path)));
            }
            folder.Add(new XElement(Dv + "size", Subtree(repo, n.Path).Where(x => !x.IsFolder && !x.Deleted).Sum(x => x.Size)));
            if (children)
            {
                List<StoredNode> inside = _state.Nodes.Where(x => x.Repository == repo.Name && x.Path != "/" && ParentOf(x.Path) == n.Path
                    && (showDeleted || !x.Deleted)).OrderBy(x => x.Path, StringComparer.Ordinal).ToList();
                folder.Add(inside.Where(x => x.IsFolder).Select(x => FolderXml(repo, x, false, false)));
                folder.Add(inside.Where(x => !x.IsFolder).Select(x => FileXml(repo, x)));
            }
            folder.Add(new XElement(Dv + "versionCreated", Date(n.Version)), new XElement(Dv + "deleted", n.Deleted));
            return folder;
        }

        /// <summary>
        /// An XML reply of the vault's content type.
        /// </summary>
        private static Reply Xml(XElement root, int status = 200)
        {
            return Reply.Xml(root, XmlType, status);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Where the bytes with that checksum are kept.
        /// </summary>
        private string BlobPath(string sum)
        {
            return Path.Combine(_data, "blobs", sum);
        }

        /// <summary>
        /// Where the chunk with that content token is kept.
        /// </summary>
        private string ChunkPath(string token)
        {
            return Path.Combine(_data, "chunks", token);
        }

        /// <summary>
        /// Writes a file through SHA-256.
        /// </summary>
        /// <returns>The lower-case hex checksum of what was written.</returns>
        private static string WriteHashed(string target, Action<Stream> write, out long length)
        {
            using (SHA256 sha = SHA256.Create())
            {
                using (FileStream output = File.Create(target))
                {
                    CryptoStream hashing = new CryptoStream(output, sha, CryptoStreamMode.Write);
                    write(hashing);
                    hashing.FlushFinalBlock();
                    output.Flush();
                    length = output.Length;
                }
                return Program.Hex(sha.Hash);
            }
        }

        /// <summary>
        /// "/"-led path with no empty segments and no trailing "/".
        /// </summary>
        private static string Norm(string path)
        {
            return "/" + string.Join("/", (path ?? "").Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Parent folder of a normalised path ("/" for top-level entries).
        /// </summary>
        private static string ParentOf(string path)
        {
            int slash = path.LastIndexOf('/');
            return slash <= 0 ? "/" : path.Substring(0, slash);
        }

        /// <summary>
        /// Last segment of a normalised path ("/" for the root).
        /// </summary>
        private static string NameOf(string path)
        {
            return path == "/" ? "/" : path.Substring(path.LastIndexOf('/') + 1);
        }

        /// <summary>
        /// True when path lies below folder.
        /// </summary>
        private static bool IsUnder(string path, string folder)
        {
            return folder == "/" ? path != "/" : path.StartsWith(folder + "/", StringComparison.Ordinal);
        }

        /// <summary>
        /// A query bool (true/True), false when absent.
        /// </summary>
        private static bool Flag(Dictionary<string, string> q, string name)
        {
            return string.Equals(Program.Get(q, name), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A query value, or 400 when absent.
        /// </summary>
        private static string Required(Dictionary<string, string> q, string name)
        {
            string value = Program.Get(q, name);
            if (value == null)
            {
                throw new HttpError(400, "Missing query value " + name);
            }
            return value;
        }

        /// <summary>
        /// xs:dateTime in UTC with a Z.
        /// </summary>
        private static string Date(long ticks)
        {
            return new DateTime(ticks, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        }

        /// <summary>
        /// Parses XML from part of a body (a byte order mark or surrounding white space is allowed), or 400.
        /// </summary>
        private static XElement ParseXml(byte[] body, int start, int count)
        {
            try
            {
                return XDocument.Parse(Encoding.UTF8.GetString(body, start, count).Trim('\uFEFF', ' ', '\t', '\r', '\n')).Root;
            }
            catch (System.Xml.XmlException e)
            {
                throw new HttpError(400, "Bad XML: " + e.Message);
            }
        }

        /// <summary>
        /// The element itself or its first descendant with that local name (any namespace), or 400.
        /// </summary>
        private static XElement Child(XElement root, string localName)
        {
            XElement found = root.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == localName);
            if (found == null)
            {
                throw new HttpError(400, "No " + localName + " element");
            }
            return found;
        }

        /// <summary>
        /// Text of the first child with that local name, or null.
        /// </summary>
        private static string Value(XElement parent, string localName)
        {
            XElement child = parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
            return child == null ? null : child.Value;
        }

        /// <summary>
        /// Position of needle in haystack from a start, or -1.
        /// </summary>
        private static int IndexOf(byte[] haystack, byte[] needle, int from)
        {
            for (int i = from; i <= haystack.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && haystack[i + j] == needle[j])
                {
                    j++;
                }
                if (j == needle.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        #endregion
    }
}
