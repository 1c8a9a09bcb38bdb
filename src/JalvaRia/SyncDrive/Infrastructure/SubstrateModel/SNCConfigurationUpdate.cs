using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;
using System;
using System.IO;
using System.Net;
using System.Xml.Linq;
using JalvaRia.Common;
using System.Security.Principal;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.AppUpdate;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel
{
    public class SNCConfigurationUpdate : IDisposable
    {
        private RegistryProvider _rh = null;

        /// <summary>
        /// OPCO used for the setup of the client
        /// </summary>
        internal string _opco = null;
        private bool _commsEnabled;

        public XDocument ConfigDetails { get { return _docConfig; } }
        public XDocument CarriersDetails { get { return _docCarriers; } }
        public XDocument UpdateDetails { get { return _docUpdate; } }
        public SNCConfig SNCConfig { get { return _SNCConfig; } }

        public bool CommsEnabled
        {
            get { return _commsEnabled; }
            set { _commsEnabled = value; }
        }

        private SNCConfig _SNCConfig = null;
        private XDocument _docConfig = null;
        private XDocument  _docCarriers = null;
        private XDocument _docUpdate = null;

        internal XDocument testUpdateDetails = null;
        internal string sideloadTestLocation = null;
        internal Stream requestTestStream = null;
        internal string requestTestVersion = null;
        internal string testAddress = null;


        /// <summary>
        /// Constructor that sets the default server used to initialise the SNC Configuration 
        /// </summary>
        public SNCConfigurationUpdate(string opco, bool initDisableComms)
        {
            _commsEnabled = !initDisableComms;
            _opco = opco;
            _rh = new RegistryProvider();
        }

        /// <summary>
        /// Requests a configuration update
        /// </summary>
        public void DoUpdate()
        {
            GetSNCConfigFiles();

            //Parse the XML returned into instance variables for use by the rest of the software
            _SNCConfig = new SNCConfig(_rh.SNCConfigClient);

            if (_SNCConfig != null)
            {
                _SNCConfig.LoadCarrierDetails(ref _docCarriers, _opco);
                _SNCConfig.LoadConfigDetails(ref _docConfig);
                _docUpdate = (null == testUpdateDetails) ? _docUpdate : testUpdateDetails;  //insert the test update details if overridden.

                if (null != _docUpdate)
                {
                    _SNCConfig.LoadUpdateDetails(ref _docUpdate);
                }
            }
        }

        /// <summary>
        /// Used to retrieve the SNC Config Update location
        /// </summary>
        internal string GetSNCConfigAddress()
        {
            return _rh.SNCConfigHost;
        }

        /// <summary>
        /// Uses WCF to get an XDocument for the config keys based on OPCO and APPID
        /// </summary>
        internal void GetSNCConfigFiles()
        {
            SNCConfigRequest request = null;
            try
            {
                //copy local versions into private variables (makes it a bit easier to setup test hooks...)
                //a bit of an ugly hack, but will limit any required refactor
                SideLoad sl = new SideLoad();
                if (null != sideloadTestLocation) { sl.testlocation = sideloadTestLocation; }
                sl.Load();
                if ((true == sl.Loaded) && (null != sl.Carriers) && (null != sl.Config))
                {
                    _docCarriers = sl.Carriers;
                    _docConfig = sl.Config;
                    _docUpdate = sl.Update;

                    return;
                }

                if (CommsEnabled)
                {
                    string configAddress = (null != testAddress) ? testAddress : GetSNCConfigAddress();
                    Log.LogDebug0("AppUpdater.GetSNCConfigFiles: GetSNCConfigAddress returns: " + (string.IsNullOrEmpty(configAddress) ? ("<NULL>") : (configAddress)));
                    request = new SNCConfigRequest(configAddress, _opco, _rh.SNCConfigClient, _rh.DefaultServerTimeout);

                    if (null != requestTestStream)
                    {
                        request.streamTest = requestTestStream;
                    }
                    
                    if (null != requestTestVersion)
                    {
                        request.versionTest = requestTestVersion;
                    }
                    sncConfigData data = null;

                    if (null != request)
                    {
                        //Will always use zero as the version number of the configuration to indicate this is the first GET operation
                        data = request.GetSNCConfigFiles("0");
                        request.Dispose();
                    }

                    if ((true == sl.Loaded) && (null != sl.Carriers))
                    {
                        _docCarriers = sl.Carriers;
                    }
                    else if (!ReadStreamToXDocument(data.CarriersFile, ref _docCarriers))
                    {
                        // else the last update's document (or none) stays in use
                        throw new SncConfigException("Error reading the carriers file.");
                    }

                    if ((true == sl.Loaded) && (null != sl.Config))
                    {
                        _docConfig = sl.Config;
                    }
                    else if (!ReadStreamToXDocument(data.ConfigFile, ref _docConfig))
                    {
                        // else the last update's document (or none) stays in use
                        throw new SncConfigException("Error reading the config file.");
                    }

                    if ((true== sl.Loaded)&&(null!=sl.Update))
                    {
                        _docUpdate = sl.Update;
                    }
                    else
                    {
                        if (null != data.ApplicationUpdateFile)
                        {
                            ReadStreamToXDocument(data.ApplicationUpdateFile, ref _docUpdate);
                        }
                    }

                    _rh.SNCConfigClientVersion = data.Version.ToString();
                }
            }
            catch (Exception e)
            {
                if (null != request)
                {
                    request.Dispose();
                }
                request = null;
                Log.LogError("SNCConfigurationUpdate.GetConfig", e);
                throw new SncConfigException("Error retrieving configuration details.", e);
            }
        }

        /// <summary>
        /// Gets the filename on its own from the location which is a URI
        /// </summary>
        /// <param name="location"></param>
        /// <returns></returns>
        internal string GetFileName(string location)
        {
            int lastIndexOfSlash = location.LastIndexOf('/');
            if (-1 != lastIndexOfSlash)
            {
                string filename = location.Substring(lastIndexOfSlash + 1);
                return filename;
            }
            return null;
        }

        /// <summary>
        /// Reads an XDocument from a URL
        /// </summary>
        /// <param name="location">constructed URL</param>
        /// <param name="docTarget">XDocument to set</param>
        /// <returns>true if successful</returns>
        internal bool ReadStreamToXDocument(string location, ref XDocument docTarget)
        {
            String filename = GetFileName(location);

            bool res = false;
            
            try
            {
                Uri uri = new Uri(location);
                        
                // disposed also when the download or the load throws
                using (WebClient client = new WebClient())
                using (Stream stream = client.OpenRead(uri))
                {
                    if (null != stream)
                    {
                        StreamReader reader = new StreamReader(stream);
                        docTarget = XDocument.Load(reader);
                        reader.Close();
                        stream.Close();
                    }
                }
                res = true;
            }
            catch(Exception e)
            {
                Log.LogError("Error reading stream for: " + GetFileName(location), e);
            }
            return res;
        }

        /// <summary>
        /// Disposes of the XDocuments that area locked by the app
        /// </summary>
        public void ReleaseXDocuments()
        {
            _docConfig = null;
            _docCarriers = null;
            _docUpdate = null;
        }

        /// <summary>
        /// Releases the XDocuments held by this object
        /// </summary>
        public void Dispose()
        {
            ReleaseXDocuments();
        }
    }
}
