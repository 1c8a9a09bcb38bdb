/*
 * Loads local replacements for the carriers, config and update XML documents, named in a key=value
 * file called config.sideload beside the running executable. Load parses that file into a
 * temporary dictionary, fetches each named document through GetXDocumentFor and
 * LoadFileToXDocument, then discards the dictionary; the properties expose whatever loaded.
 * SNCConfigurationUpdate.GetSNCConfigFiles uses these documents in place of downloaded ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml.Linq;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.AppUpdate
{
    class SideLoad : IDisposable
    {
        readonly string CARRIERS = "carriers";
        readonly string CONFIG = "config";
        readonly string UPDATE = "update";

        /// <summary>
        /// Set by GetXDocumentFor once any one of the three documents loads, so Loaded can be true
        /// while Config or Carriers is null.
        /// </summary>
        private bool _loaded = false;
        private Dictionary<string, string> _data = null;  //Add more if required.
        private XDocument _carriers = null;
        private XDocument _config = null;
        private XDocument _update = null;
        private string _appLocation = null;
        /// <summary>
        /// When set, its directory replaces the executable's directory as the place to find
        /// config.sideload and the documents.
        /// </summary>
        internal string testlocation = null;

        public SideLoad()
        {
            _data = new Dictionary<string, string>();
        }
        public bool Loaded //Quick way to tell if we have something.
        {
            get { return _loaded; }
        }

        public XDocument Carriers
        {
            get { return _carriers; }
        }

        public XDocument Config
        {
            get { return _config; }
        }

        public XDocument Update
        {
            get { return _update; }
        }

        public bool Load()
        {
            string loc = (null == testlocation) ? (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location : testlocation;
            _appLocation = Path.GetDirectoryName(loc);

            string configName = Path.Combine(_appLocation, "config.sideload");
            if (File.Exists(configName))
            {
                var lines = File.ReadAllLines(configName);
                foreach (string line in lines)
                {
                    // Keys are lowercased and only the text between the first and second '=' is
                    // kept, so Config=cfg.xml maps config to cfg.xml; lines without '=' are
                    // skipped and a repeated key keeps its last value.
                    string[] spl = line.Split(new[] { '=' });
                    if (spl.Length > 1)
                    {
                        _data[spl[0].ToLower()] = spl[1];
                    }
                }

                // An empty file, or one with no key=value lines, loads nothing and leaves Loaded
                // false.
                if (0 != _data.Count())
                {
                    _carriers = GetXDocumentFor(CARRIERS);
                    _config = GetXDocumentFor(CONFIG);
                    _update = GetXDocumentFor(UPDATE);
                }
            }

            // After this the dictionary is null, so GetXDocumentFor only works from within Load.
            _data.Clear();
            _data = null;

            return Loaded;
        }

        private XDocument GetXDocumentFor(string Key)
        {
            XDocument x = null;
            string val = "";
            // A missing key or an empty value yields null without touching _loaded.
            if (_data.TryGetValue(Key, out val))
            {
                if (!string.IsNullOrEmpty(val))
                {
                    x = LoadFileToXDocument(val);
                    if (null != x)
                    {
                        _loaded = true;
                    }
                }
            }
            return x;
        }

        internal XDocument LoadFileToXDocument(string path)
        {
            // Path.Combine returns the value itself when it is absolute and otherwise resolves it
            // against the app folder; the resulting file URI is read through WebClient.
            XDocument res = null;
            //converts the full local path to a URL we can work with
            Uri uri = new Uri(Path.Combine(_appLocation, path));

            WebClient client = new WebClient();
            try
            {
                // disposed also when the file is missing or its XML does not load
                using (Stream stream = client.OpenRead(uri))
                {
                    if (null != stream)
                    {
                        StreamReader reader = new StreamReader(stream);
                        res = XDocument.Load(reader);
                        reader.Close();
                        stream.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing file or malformed XML, ends here and the method
                // returns null.
                Console.WriteLine(ex.Message);
            }
            finally
            {
                client.Dispose();
            }

            return res;
        }

        public void Dispose()
        {
            _config = null;
            _carriers = null;
            _update = null;
        }

    }
}
