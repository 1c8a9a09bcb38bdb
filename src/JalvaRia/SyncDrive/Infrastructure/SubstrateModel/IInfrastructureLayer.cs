/*
 * Declares an authentication event delegate, a WCF REST contract that fetches the SNC
 * configuration as XML, and the UpdateType enumeration.
 */
using System;
using JalvaRia.Common;
using System.ServiceModel.Description;
using System.Xml;
using System.IO;
using System.ServiceModel.Web;
using System.Timers;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.ServiceModel;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel
{
    public delegate void AuthEventHandler(object sender, EventArgs e);

    [ServiceContract(Namespace = "http://sng.jalvaria.com/ns/2.0")]
    internal interface ISNCConfigRequest
    {
        /// <summary>
        /// Both operations hand back the body as an unparsed Stream, so the caller reads and parses
        /// the XML itself.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "snc-conf/snc-config/default", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetSNCConfigCarrier();

        /// <summary>
        /// The opco argument fills the path segment and version fills the query parameter of the
        /// URI template.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "snc-conf/snc-config/{opco}?version={version}", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream GetSNCConfigFiles(string opco, string version);
    }

    /// <summary>
    /// Optional is another name for Voluntary (0) and Unavailable for Undef (-1), so each pair
    /// compares equal and ToString may print either name.
    /// </summary>
    public enum UpdateType
    {
        Undef=-1,
        Voluntary,
        Mandatory,
        Optional = Voluntary,
        Unavailable = Undef,
    }
}
