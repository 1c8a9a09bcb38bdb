/*
 * Parses the operator's XML into carrier, config and client update details, and turns the whole
 * object into bytes and back with DataContractSerializer. The constructor records only the client
 * name, and the details stay null until the Load methods fill them. LoadCarrierDetails must run
 * first and find a carrier, because LoadConfigDetails uses that carrier's service and help URLs as
 * fallbacks. Missing required endpoints raise SncConfigException, optional values fall back to
 * defaults with a debug log, and update details have no fallback.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Runtime.Serialization;
using JalvaRia.Common;
using System.Collections.Concurrent;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig
{
    [Serializable()]
    public class SNCConfig
    {
        /// <summary>
        /// Element and attribute names used by the lookups; being static, they are not part of the
        /// serialized data.
        /// </summary>
        public static String CONFIG_NAME        = "/config";
        public static String CARRIER_PATH       = "/carriers/carrier";
        public static String UPDATE_PATH        = "/update/details";
        public static String KEY_OPCO_NAME      = "Name";
        public static String KEY_OPCO           = "OpCo";
        public static String KEY_COUNTRY        = "country";
        public static String KEY_MCC            = "MCC";
        public static String KEY_REGISTRATION_URL    = "registrationURL";
        public static String KEY_BROWSE_REGISTRATION = "browseRegistration";
        public static String KEY_SERVICE_IDENTIFIER  = "service";
        public static String KEY_SERVICE_URL    = "serviceURL";
        public static String KEY_HELP_URL       = "helpURL";
        public static String KEY_TANDC_URL      = "tandcURL";
        public static String KEY_ENDPOINTS_NODE = "urlEndpoints";
        public static String KEY_ATP_ENDPOINT   = "atpendpoint";
        public static String KEY_DV_ENDPOINT    = "dvendpoint";
        public static String KEY_URL_NODE       = "url";
        public static String KEY_UPGRADE_URL    = "upgrade";
        public static String KEY_FORGOTTEN_PASSWORD_URL = "forgottenpassword";
        public static String KEY_USER_NOT_REG_URL = "usernotregistered";
        public static String KEY_SERVICE_WEB_PAGE = "webpage";
        public static String KEY_ANDROID_URL    = "android";
        public static String KEY_IPHONE_URL     = "iphone";
        public static String KEY_FAQ_URL        = "faq";
        public static String KEY_UPGRADE_WARNING_LEVEL  = "upgradeStoragePercentage";
        public static String KEY_MODEM_POLL_PERIOD      = "modempollperiod";
        public static String KEY_POPUP_WARNING_INTERVAL_MINUTES = "popupwarningintervalminutes";
        public static String KEY_UPDATE_CHECK_PERIOD_MINUTES = "updatecheckperiodminutes";
        public static String KEY_VAULT_POLLING_PERIOD_SECONDS = "vaultpollingperiodseconds";
        public static String KEY_UPDATE_APP_FROM_SNC_CONFIG = "updateappfromsncconfig";
        public static String KEY_GRANT_TYPE     = "granttype";
        public static String KEY_UPDATE_VERSION   = "Version";
        public static String KEY_UPDATE_LOCATION  = "UpdateLocation";
        public static String KEY_UPDATE_MANDATORY = "Mandatory";

        /// <summary>
        /// As a [Serializable] type, the object is serialized field by field, so these four fields
        /// are all that Serialize writes and Deserialize restores.
        /// </summary>
        private CarrierDetails _detailsCarrier;
        private UpdateDetails _detailsUpdate;
        private ConfigDetails _detailsConfig;
        private String _client;

        #region "Public Static Methods"
        /// <summary>
        /// Rebuilds an object from bytes produced by Serialize. No constructor runs, so every field
        /// comes from the data, and malformed data makes ReadObject throw.
        /// </summary>
        public static SNCConfig Deserialize(byte[] data)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(SNCConfig));
            Stream stream = new System.IO.MemoryStream(data);
            SNCConfig theConfig = (SNCConfig)serializer.ReadObject(stream);
            stream.Close();
            return (theConfig);
        }
        #endregion
        #region "Public Object Methods"
        /// <summary>
        /// Writes all four fields, including the nested detail objects, to an in-memory stream and
        /// returns its bytes; the nested types must themselves be serializable.
        /// </summary>
        public byte[] Serialize()
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(SNCConfig));
            MemoryStream stream = new MemoryStream();
            serializer.WriteObject(stream, this);
            byte[] data = stream.ToArray();
            stream.Close();
            return (data);
        }
        #endregion
        public UpdateDetails UpdateDetails
        {
            get { return _detailsUpdate; }
        }
        public CarrierDetails CarrierDetails
        {
            get { return _detailsCarrier; }
        }
        public ConfigDetails ConfigDetails
        {
            get { return _detailsConfig; }
        }

        public String Client
        {
            get { return _client; }
        }

        public SNCConfig(String client)
            : base()
        {
         _client = client;       
        }

        #region "Utility Methods"
        /// <summary>
        /// Reads the text of node/element under theElement. A null theElement or a missing node or
        /// element throws during the lookup, and that exception is rethrown as SncConfigException
        /// carrying errorMessage. An element that is present but empty yields an empty string.
        /// </summary>
        private string LoadRequiredParameter(ref XElement theElement, string node, string element, string errorMessage)
        {
            string param = null;
            try
            {
                param = theElement.Element(node).Element(element).Value;
            }
            catch (Exception e)
            {
                throw new SncConfigException(errorMessage, e);
            }

            return param;
        }

        /// <summary>
        /// Same two-level lookup, but any failure is logged at debug level and replaced by
        /// defaultParameter; with no url/upgrade element, for example, upgradeURL becomes the
        /// carrier's serviceURL.
        /// </summary>
        private string LoadParameter(ref XElement theElement, string node, string element, string defaultParameter)
        {
            string param = null;
            try
            {
                param = theElement.Element(node).Element(element).Value;
            }
            catch (Exception)
            {
                // any error (properties not found) results in an Exception being thrown and hence the default act(by params
                Common.Log.LogDebug0("Using default parameter for node: " + node + ", element " + element);
                param = defaultParameter;
            }

            return param;
        }
        /// <summary>
        /// One-level variant for values that sit directly under theElement; a missing
        /// modempollperiod, for example, gives "3000".
        /// </summary>
        private string LoadParameter(ref XElement theElement, string element, string defaultParameter)
        {
            string param = null;
            try
            {
                param = theElement.Element(element).Value;
            }
            catch (Exception)
            {
                // any error (properties not found) results in an Exception being thrown and hence the default act(by params
                Common.Log.LogDebug0("Using default parameter for: " + element);
                param = defaultParameter;
            }

            return param;
        }
        #endregion
        /// <summary>
        /// Searches every carrier element in the document and keeps the first whose OpCo matches
        /// opco after both are lower-cased, or null when none matches. Each carrier checked before
        /// the match needs an OpCo attribute and the match needs all ten attributes; otherwise a
        /// NullReferenceException escapes rather than SncConfigException.
        /// </summary>
        public void LoadCarrierDetails(ref XDocument doc, string /* operator name*/ opco)
        {
            _detailsCarrier = doc.Descendants("carrier")
                    .Where(c => c.Attribute(SNCConfig.KEY_OPCO).Value.ToLower().Equals(opco.ToLower()))
                    .Select(c => new CarrierDetails
                    {
                        Name = c.Attribute(SNCConfig.KEY_OPCO_NAME).Value,
                        OpCo = c.Attribute(SNCConfig.KEY_OPCO).Value,
                        country = c.Attribute(SNCConfig.KEY_COUNTRY).Value,
                        MCC = c.Attribute(SNCConfig.KEY_MCC).Value,
                        registrationURL = c.Attribute(SNCConfig.KEY_REGISTRATION_URL).Value,
                        browseRegistration = c.Attribute(SNCConfig.KEY_BROWSE_REGISTRATION).Value,
                        service = c.Attribute(SNCConfig.KEY_SERVICE_IDENTIFIER).Value,
                        serviceURL = c.Attribute(SNCConfig.KEY_SERVICE_URL).Value,
                        helpURL = c.Attribute(SNCConfig.KEY_HELP_URL).Value,
                        tandcURL = c.Attribute(SNCConfig.KEY_TANDC_URL).Value
                    }).FirstOrDefault();
        }

        /// <summary>
        /// Uses the first config element anywhere in the document. _detailsConfig is replaced
        /// before the required endpoints are read, so a missing endpoint leaves it holding a new,
        /// partly filled object.
        /// </summary>
        public void LoadConfigDetails(ref XDocument doc)
        {
            XElement configElem = doc.Descendants("config").Select(el => el).FirstOrDefault();

            _detailsConfig = new ConfigDetails();

            // get all the Urls
            _detailsConfig.dvendpoint = LoadRequiredParameter(ref configElem, KEY_ENDPOINTS_NODE, KEY_DV_ENDPOINT, "Error retrieving DV endpoint from config.");
            _detailsConfig.atpendpoint = LoadRequiredParameter(ref configElem, KEY_ENDPOINTS_NODE, KEY_ATP_ENDPOINT, "Error retrieving ATP endpoint from config.");

            // The carrier's fields are evaluated before LoadParameter runs, so a null
            // _detailsCarrier fails here even when the XML has every URL.
            _detailsConfig.upgradeURL = LoadParameter(ref configElem, KEY_URL_NODE, KEY_UPGRADE_URL, _detailsCarrier.serviceURL);
            _detailsConfig.forgottenpassword = LoadParameter(ref configElem, KEY_URL_NODE, KEY_FORGOTTEN_PASSWORD_URL, _detailsCarrier.serviceURL);
            _detailsConfig.registration = LoadParameter(ref configElem, KEY_URL_NODE, KEY_USER_NOT_REG_URL, _detailsCarrier.serviceURL);
            // These values are direct children of config and stay strings; defaults such as "0.85"
            // or "360" are not parsed here.
            _detailsConfig.upgradeStoragePercentage = LoadParameter(ref configElem, KEY_UPGRADE_WARNING_LEVEL, "0.85");
            _detailsConfig.modempollperiod = LoadParameter(ref configElem, KEY_MODEM_POLL_PERIOD, "3000");
            _detailsConfig.popupWarningIntervalMinutes = LoadParameter(ref configElem, KEY_POPUP_WARNING_INTERVAL_MINUTES, "10");
            _detailsConfig.updateCheckPeriodMinutes = LoadParameter(ref configElem, KEY_UPDATE_CHECK_PERIOD_MINUTES, "360");
            _detailsConfig.vaultpollingperiodseconds = LoadParameter(ref configElem, KEY_VAULT_POLLING_PERIOD_SECONDS, "15");
            _detailsConfig.updateappfromsncconfig = LoadParameter(ref configElem, KEY_UPDATE_APP_FROM_SNC_CONFIG, "true");
            _detailsConfig.granttype = LoadParameter(ref configElem, KEY_GRANT_TYPE, "http://purl.oclc.org/webdata/auth/sso");

            _detailsConfig.androidURL = LoadParameter(ref configElem, KEY_URL_NODE, KEY_ANDROID_URL, _detailsCarrier.helpURL);
            _detailsConfig.iphoneURL = LoadParameter(ref configElem, KEY_URL_NODE, KEY_IPHONE_URL, _detailsCarrier.helpURL);
            _detailsConfig.faqURL = LoadParameter(ref configElem, KEY_URL_NODE, KEY_FAQ_URL, _detailsCarrier.helpURL);
            _detailsConfig.webpageURL = LoadParameter(ref configElem, KEY_URL_NODE, KEY_SERVICE_WEB_PAGE, _detailsCarrier.serviceURL);

        }

        /// <summary>
        /// Takes the first update element anywhere and reads Mandatory, Version and UpdateLocation
        /// from pc/details, plus the text attribute of pc/description. Nothing has a default: any
        /// missing element or attribute throws NullReferenceException and leaves _detailsUpdate
        /// partly filled.
        /// </summary>
        public void LoadUpdateDetails(ref XDocument doc)
        {
            XElement updateElem = doc.Descendants("update").Select(el => el).FirstOrDefault();

            _detailsUpdate = new UpdateDetails();

            _detailsUpdate.Mandatory = updateElem.Element("pc").Element("details").Attribute(KEY_UPDATE_MANDATORY).Value;
            _detailsUpdate.Version = updateElem.Element("pc").Element("details").Attribute(KEY_UPDATE_VERSION).Value;
            _detailsUpdate.UpdateLocation = updateElem.Element("pc").Element("details").Attribute(KEY_UPDATE_LOCATION).Value;
            _detailsUpdate.Description = updateElem.Element("pc").Element("description").Attribute("text").Value;
        }
    }
}
