// Stand-in for the config server, the sign-in (auth) server and the vault server the program talks to.
// One HttpListener bound to http://127.0.0.1:PORT/ only serves all three:
//   config  GET  snc-conf/snc-config/{opco}?version=0  -> <sncConfig> whose three URLs point back here:
//           GET  snc-conf/carriers.xml, snc-conf/config.xml, snc-conf/appupdate.xml (404 when no update is offered)
//           GET  download/{file name of --installer}   -> the stand-in installer's bytes
//   auth    POST auth/{anything}   form body; grant_type=refresh_token re-logs in, any other grant checks
//           client_id/client_secret against --user/--password. 200 + JSON UserAuth + Set-Cookie: NWB=...; 401 if wrong.
//   vault   dv/user/{lcid}/...     the vault operations the program uses (see VaultStore.cs).
// The config names serviceURL = http://127.0.0.1:PORT/, dvendpoint = dv/, atpendpoint = auth/.
//
// Command line (every option takes one value):
//   mono ReplacementServer.exe --port 18080 --data DIR --user NAME --password SECRET
//        [--opco ie] [--service vault] [--allowance 5368709120] [--token-lifetime 0] [--repo V-Drive]
//        [--installer PATH] [--update-version 9.9.9.9] [--update-mandatory 0] [--update-check-minutes N]
//   --allowance is in bytes; --token-lifetime in seconds (0: tokens never expire); --repo is created for the
//   account at start if missing ("" for none); --update-mandatory is the Mandatory value (-1, 0 or 1).
//
// Data folder: state.xml (repositories, folders, files), blobs/{sha256} (file contents), chunks/{token}
// (uploaded chunks until assembled), refresh-tokens.txt (issued refresh tokens), update.txt (the offered update).
// Changing the offered update while the server runs: update.txt is read again on every config request. Its lines
// are "version=1.2.3.4", "mandatory=0" and optionally "description=text". At start it is written from the
// --update-* options, or deleted when --update-version is not given. No file or an empty version: no update.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace ReplacementServer
{
    /// <summary>
    /// Reads the command line and serves the config, auth and vault requests.
    /// </summary>
    internal static class Program
    {
        #region Fields

        private static readonly Dictionary<string, string> _options = new Dictionary<string, string>();
        private static readonly Dictionary<string, DateTime> _tokens = new Dictionary<string, DateTime>();
        private static string _base;
        private static string _data;
        private static string _lcid;
        private static VaultStore _vault;

        #endregion

        #region Main

        /// <summary>
        /// Parses the options, prepares the data folder and answers requests until the process is killed.
        /// </summary>
        /// <param name="args">Pairs of --name value.</param>
        /// <returns>2 on a bad command line; otherwise it does not return.</returns>
        private static int Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                _options[args[i].TrimStart('-').ToLowerInvariant()] = args[i + 1];
            }
            if (args.Length % 2 != 0 || new[] { "port", "data", "user", "password" }.Any(k => !_options.ContainsKey(k)))
            {
                Console.Error.WriteLine("usage: ReplacementServer.exe --port N --data DIR --user NAME --password SECRET [--opco ie] [--service vault] [--allowance BYTES] [--token-lifetime SECONDS] [--repo NAME] [--installer PATH] [--update-version V] [--update-mandatory -1|0|1] [--update-check-minutes N]");
                return 2;
            }
            _base = "http://127.0.0.1:" + int.Parse(_options["port"]) + "/";
            _data = Path.GetFullPath(_options["data"]);
            Directory.CreateDirectory(_data);
            _lcid = "u" + Sha256Hex(Encoding.UTF8.GetBytes(Option("user", ""))).Substring(0, 16);
            _vault = new VaultStore(_data, _base + "dv/", _lcid, Option("user", ""), long.Parse(Option("allowance", "5368709120")), Option("repo", "V-Drive"));
            WriteUpdateFile();

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(_base);
            listener.Start();
            Console.WriteLine("Listening on {0} (lcid {1}, data {2})", _base, _lcid, _data);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(state => Handle(context));
            }
        }

        #endregion

        #region Dispatch

        /// <summary>
        /// Routes one request to the config, auth or vault part and sends the reply.
        /// </summary>
        /// <param name="context">The request and its response.</param>
        private static void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string raw = request.RawUrl;
            Reply reply;
            try
            {
                int q = raw.IndexOf('?');
                string path = (q < 0 ? raw : raw.Substring(0, q)).TrimStart('/');
                Dictionary<string, string> query = ParseQuery(q < 0 ? "" : raw.Substring(q + 1));
                if ((request.HttpMethod == "POST" || request.HttpMethod == "PUT") && request.Headers["Content-Length"] == null && request.Headers["Transfer-Encoding"] == null)
                {
                    // Mono's HttpListener has already answered 411 and still hands the request over: do nothing.
                    throw new HttpError(411, "Length Required");
                }
                if (path.StartsWith("dv/"))
                {
                    CheckToken(request);
                    string[] segments = path.Substring(3).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
                    reply = _vault.Handle(request.HttpMethod, segments, query, request);
                }
                else if (path.StartsWith("auth/") && request.HttpMethod == "POST")
                {
                    reply = SignIn(ParseQuery(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd()));
                }
                else if (request.HttpMethod == "GET" && path.StartsWith("snc-conf/"))
                {
                    reply = Config(path.Substring(9));
                }
                else if (request.HttpMethod == "GET" && _options.ContainsKey("installer") && path == "download/" + Uri.EscapeDataString(Path.GetFileName(_options["installer"])) && File.Exists(_options["installer"]))
                {
                    reply = new Reply { FilePath = _options["installer"], ContentType = "application/octet-stream" };
                }
                else
                {
                    throw new HttpError(404, "No such resource");
                }
            }
            catch (HttpError e)
            {
                reply = Reply.Text(e.Status, e.Message);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                reply = Reply.Text(500, e.Message);
            }
            Console.WriteLine("{0} {1} {2} -> {3}", DateTime.Now.ToString("HH:mm:ss.fff"), request.HttpMethod, raw, reply.Status);
            try
            {
                // Read what is left of the body first, so a client still sending it gets the reply (e.g. a 401).
                request.InputStream.CopyTo(Stream.Null);
                reply.Send(context.Response);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Sending the reply failed: " + e.Message);
            }
        }

        #endregion

        #region Auth

        /// <summary>
        /// Answers the token request: a password login, or a re-login with a refresh token.
        /// </summary>
        /// <param name="form">The decoded form fields of the body.</param>
        /// <returns>200 with the JSON UserAuth and an NWB cookie, or 401.</returns>
        private static Reply SignIn(Dictionary<string, string> form)
        {
            string refreshFile = Path.Combine(_data, "refresh-tokens.txt");
            string refresh;
            lock (_tokens)
            {
                if (Get(form, "grant_type") == "refresh_token")
                {
                    refresh = Get(form, "refresh_token");
                    bool known = File.Exists(refreshFile) && File.ReadAllLines(refreshFile).Contains(refresh);
                    if (Get(form, "client_id") != _lcid || !known)
                    {
                        throw new HttpError(401, "Unknown refresh token");
                    }
                }
                else
                {
                    if (Get(form, "client_id") != Option("user", "") || Get(form, "client_secret") != Option("password", ""))
                    {
                        throw new HttpError(401, "Wrong user name or password");
                    }
                    refresh = Guid.NewGuid().ToString("N");
                    File.AppendAllText(refreshFile, refresh + "\n");
                }
                string token = Guid.NewGuid().ToString("N");
                int lifetime = int.Parse(Option("token-lifetime", "0"));
                _tokens[token] = lifetime > 0 ? DateTime.UtcNow.AddSeconds(lifetime) : DateTime.MaxValue;
                string json = "{\"lcid\":\"" + _lcid + "\",\"refresh_token\":\"" + refresh + "\",\"tenant_id\":\"" + Option("opco", "ie").Replace("\"", "") + "\"}";
                return new Reply { Body = Encoding.UTF8.GetBytes(json), ContentType = "application/octet-stream", SetCookie = "NWB=" + token + "; Path=/; HttpOnly" };
            }
        }

        /// <summary>
        /// Throws 401 unless the request carries a known, unexpired access token.
        /// </summary>
        /// <param name="request">A vault request.</param>
        private static void CheckToken(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "";
            string token = null;
            int start = header.IndexOf("token=\"");
            if (header.StartsWith("NWB") && start > 0)
            {
                token = header.Substring(start + 7).Split('"')[0];
            }
            else if ((request.Headers["Cookie"] ?? "").StartsWith("NWB="))
            {
                token = request.Headers["Cookie"].Substring(4).Split(';')[0].Trim();
            }
            lock (_tokens)
            {
                DateTime expiry;
                if (token == null || !_tokens.TryGetValue(token, out expiry))
                {
                    throw new HttpError(401, "Missing or unknown token");
                }
                if (expiry <= DateTime.UtcNow)
                {
                    _tokens.Remove(token);
                    throw new HttpError(401, "Token expired");
                }
            }
        }

        #endregion

        #region Config

        /// <summary>
        /// Answers the config request and the three documents it names.
        /// </summary>
        /// <param name="path">The path after snc-conf/.</param>
        /// <returns>The XML document.</returns>
        private static Reply Config(string path)
        {
            string opco = Option("opco", "ie");
            Dictionary<string, string> update = ReadUpdateFile();
            string conf = _base + "snc-conf/";
            if (path.Equals("snc-config/" + opco, StringComparison.OrdinalIgnoreCase))
            {
                XElement snc = new XElement("sncConfig", new XAttribute("version", "1"),
                    new XElement("roaming", "false"),
                    new XElement("carriers", conf + "carriers.xml"),
                    new XElement("config.xml", conf + "config.xml"));
                if (update != null)
                {
                    snc.Add(new XElement("appupdate.xml", conf + "appupdate.xml"));
                }
                return Reply.Xml(snc, "application/vnd.jalvaria.snc.config.pri+xml");
            }
            if (path == "carriers.xml")
            {
                return Reply.Xml(new XElement("carriers", new XElement("carrier",
                    new XAttribute("Name", opco.ToUpperInvariant()), new XAttribute("OpCo", opco),
                    new XAttribute("country", opco.ToUpperInvariant()), new XAttribute("MCC", "001"),
                    new XAttribute("registrationURL", _base + "register"), new XAttribute("browseRegistration", "false"),
                    new XAttribute("service", Option("service", "vault")), new XAttribute("serviceURL", _base),
                    new XAttribute("helpURL", _base + "help"), new XAttribute("tandcURL", _base + "tandc"))), "application/xml");
            }
            if (path == "config.xml")
            {
                XElement config = new XElement("config", new XElement("urlEndpoints",
                    new XElement("dvendpoint", "dv/"), new XElement("atpendpoint", "auth/")));
                if (_options.ContainsKey("update-check-minutes"))
                {
                    config.Add(new XElement("updatecheckperiodminutes", _options["update-check-minutes"]));
                }
                return Reply.Xml(new XElement("configs", config), "application/xml");
            }
            if (path == "appupdate.xml" && update != null)
            {
                string name = _options.ContainsKey("installer") ? Path.GetFileName(_options["installer"]) : "SDAPPUP.exe";
                return Reply.Xml(new XElement("update", new XElement("pc",
                    new XElement("details", new XAttribute("Mandatory", Get(update, "mandatory") ?? "0"),
                        new XAttribute("Version", update["version"]),
                        new XAttribute("UpdateLocation", _base + "download/" + Uri.EscapeDataString(name))),
                    new XElement("description", new XAttribute("text", Get(update, "description") ?? "Version " + update["version"])))), "application/xml");
            }
            throw new HttpError(404, "No such config document");
        }

        /// <summary>
        /// Writes update.txt from the --update-* options, or deletes it when no version is given.
        /// </summary>
        private static void WriteUpdateFile()
        {
            string file = Path.Combine(_data, "update.txt");
            if (_options.ContainsKey("update-version"))
            {
                File.WriteAllText(file, "version=" + _options["update-version"] + "\nmandatory=" + Option("update-mandatory", "0") + "\n");
            }
            else
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Reads update.txt.
        /// </summary>
        /// <returns>Its key=value lines, or null when no update is offered.</returns>
        private static Dictionary<string, string> ReadUpdateFile()
        {
            string file = Path.Combine(_data, "update.txt");
            if (!File.Exists(file))
            {
                return null;
            }
            Dictionary<string, string> values = File.ReadAllLines(file).Where(l => l.Contains('='))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
            return string.IsNullOrEmpty(Get(values, "version")) ? null : values;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Returns a command-line option or its default.
        /// </summary>
        private static string Option(string name, string fallback)
        {
            string value;
            return _options.TryGetValue(name, out value) ? value : fallback;
        }

        /// <summary>
        /// Returns a dictionary value or null.
        /// </summary>
        internal static string Get(Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Splits a query string or form body into percent-decoded names and values ('+' is left as it is).
        /// </summary>
        internal static Dictionary<string, string> ParseQuery(string text)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                values[Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
            return values;
        }

        /// <summary>
        /// Lower-case hex SHA-256 of some bytes.
        /// </summary>
        internal static string Sha256Hex(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Hex(sha.ComputeHash(bytes));
            }
        }

        /// <summary>
        /// Lower-case hex of a hash.
        /// </summary>
        internal static string Hex(byte[] hash)
        {
            return string.Concat(hash.Select(b => b.ToString("x2")));
        }

        #endregion
    }

    /// <summary>
    /// An HTTP error to send back: status and text.
    /// </summary>
    internal sealed class HttpError : Exception
    {
        /// <summary>
        /// Creates the error.
        /// </summary>
        public HttpError(int status, string message) : base(message)
        {
            Status = status;
        }

        /// <summary>
        /// The HTTP status code.
        /// </summary>
        public int Status { get; private set; }
    }

    /// <summary>
    /// One reply: status, body bytes or a file to stream, content type and an optional cookie.
    /// </summary>
    internal sealed class Reply
    {
        #region Fields

        public int Status = 200;
        public string ContentType;
        public byte[] Body;
        public string FilePath;
        public string SetCookie;

        #endregion

        #region Factories

        /// <summary>
        /// An XML reply (UTF-8, no byte order mark).
        /// </summary>
        public static Reply Xml(XElement root, string contentType, int status = 200)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                using (StreamWriter writer = new StreamWriter(memory, new UTF8Encoding(false)))
                {
                    new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(writer, SaveOptions.DisableFormatting);
                }
                return new Reply { Status = status, ContentType = contentType, Body = memory.ToArray() };
            }
        }

        /// <summary>
        /// A plain-text reply, used for errors.
        /// </summary>
        public static Reply Text(int status, string text)
        {
            return new Reply { Status = status, ContentType = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(text) };
        }

        #endregion

        #region Send

        /// <summary>
        /// Writes the reply; a Content-Type goes with every body.
        /// </summary>
        public void Send(HttpListenerResponse response)
        {
            try
            {
                response.StatusCode = Status;
                if (SetCookie != null)
                {
                    response.AddHeader("Set-Cookie", SetCookie);
                }
                if (FilePath != null)
                {
                    using (FileStream file = File.OpenRead(FilePath))
                    {
                        response.ContentType = ContentType;
                        response.ContentLength64 = file.Length;
                        file.CopyTo(response.OutputStream);
                    }
                }
                else if (Body != null)
                {
                    response.ContentType = ContentType;
                    response.ContentLength64 = Body.Length;
                    response.OutputStream.Write(Body, 0, Body.Length);
                }
                else
                {
                    response.ContentLength64 = 0;
                }
            }
            finally
            {
                response.Close();
            }
        }

        #endregion
    }
}
