using JalvaRia.Common;
using System;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Xml.Serialization;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.AppUpdate
{
    class SNCConfigRequest : IDisposable
    {
        private ISNCConfigRequest _sncconfigChannel = null;
        private Uri _uri;
        private string _opco;
        private string _client;
        private int _serverTimeout;
        private sncConfig _sncConfig = null;
        internal Stream streamTest = null;
        internal string versionTest = null;

        public SNCConfigRequest(string server, string opco, string client, int serverTimeout)
        {
            _opco = opco;
            _client = client;
            _serverTimeout=serverTimeout;

            //Determine whether we are using HTTP or HTTPS to issue the request with the appropriate security
            WebHttpBinding binding=null;
            if (server.ToLower().StartsWith("https:"))
            {
                binding = new WebHttpBinding(WebHttpSecurityMode.Transport);
            }
            else
            {
                binding = new WebHttpBinding();
            }
            binding.MaxReceivedMessageSize = 100 * 1024 * 1024;

            binding.OpenTimeout = TimeSpan.FromMilliseconds(serverTimeout);
            binding.SendTimeout = TimeSpan.FromMilliseconds(serverTimeout);
            binding.ReceiveTimeout = TimeSpan.FromMilliseconds(serverTimeout);

            //set to true otherwise load balancing wont work
            binding.AllowCookies = true;

            //ms service proxy configuration settings appear to make it even less useful that it was before.
            //at install time the old configuration elements for these links were removed in 
            //the previous installer. Windows 7 proxy setting now back on previous state with the exception of
            //the username and password
            IOHelper.ConfigureProxy(ref binding);
            _uri = new Uri(server);
            _sncconfigChannel = Type.GetType("Mono.Runtime") != null ? Stubs.WebChannel.MonoWebChannel.CreateChannel<ISNCConfigRequest>(binding, _uri) : (new WebChannelFactory<ISNCConfigRequest>(binding, _uri)).CreateChannel();
        }

        private void SetSncRequestHeaders(WebOperationContext context)
        {
            //set headers in line with requirements to improve connection quality
            string OSIdentifier = "Windows/" + OSDetails.GetOSPlatformIdentifier();

            string httpAgent = string.Format("{0}/{1} ({2}_{3}; Desktop) {4}", _client, (null == versionTest) ? (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString() : versionTest, _opco.ToLower(), _opco.ToUpper(), OSIdentifier);
            context.OutgoingRequest.UserAgent = httpAgent;
            context.OutgoingRequest.Headers.Add("X-Client-Platform", "DESKTOP");
            context.OutgoingRequest.Headers.Add("X-Client-Identifier", OSIdentifier);
            context.OutgoingRequest.ContentType = "application/x-www-form-urlencoded;charset=UTF8";
            context.OutgoingRequest.Accept = "application/vnd.jalvaria.snc.config.pri+xml";
        }

        public sncConfigData GetCarriersFile()
        {
            sncConfigData res = null;

            //Establish the target server for REST request
            using (new OperationContextScope(_sncconfigChannel as IContextChannel))
            {
                SetSncRequestHeaders(WebOperationContext.Current);
                //Try and get the values storing any exceptions that are encountered.
                try
                {
                    Stream stream = (null == streamTest) ? _sncconfigChannel.GetSNCConfigCarrier() : streamTest;

                    XmlSerializer reader = new XmlSerializer(typeof(sncConfig));
                    _sncConfig = (sncConfig)reader.Deserialize(stream);
                    stream.Close();

                    res = new sncConfigData(_sncConfig);
                }
                catch (Exception ex)
                {
                    throw new SncConfigException("Error retrieving carrier details.", ex);
                }
            }
            return res;
        }

        public sncConfigData GetSNCConfigFiles(string version)
        {
            sncConfigData res = null;

            //Establish the target server for REST request
            using (new OperationContextScope(_sncconfigChannel as IContextChannel))
            {
                SetSncRequestHeaders(WebOperationContext.Current);
                //Try and get the values storing any exceptions that are encountered.
                try
                {
                    Stream stream = (null == streamTest) ? _sncconfigChannel.GetSNCConfigFiles(_opco.ToLower(), version) : streamTest;

                    XmlSerializer reader = new XmlSerializer(typeof(sncConfig));
                    _sncConfig = (sncConfig)reader.Deserialize(stream);
                    stream.Close();

                    res = new sncConfigData(_sncConfig);
                }
                catch (Exception ex)
                {
                    throw new SncConfigException("Error retrieving configuration details.", ex);
                }
            }
            return res;
        }
        public void Dispose()
        {
            _sncconfigChannel = null;
            _sncConfig = null;
        }
    }
}
