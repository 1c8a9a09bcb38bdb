/*
 * Shape of the configuration index XML that SNCConfigRequest deserializes with XmlSerializer:
 * version is an attribute, and config and appupdate read the elements named config.xml and
 * appupdate.xml. sncConfigData converts these strings.
 */
using System.ServiceModel;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.AppUpdate
{
    [DataContract]
    [XmlSerializerFormat]	
    public class sncConfig
    {
        [XmlAttribute("version")]
        public string version { get; set; }
        [XmlElement]
        public string roaming { get; set; }
        [XmlElement]
        public string carriers { get; set; }
        [XmlElement("config.xml")]
        public string config { get; set; }
        [XmlElement("appupdate.xml")]
        public string appupdate { get; set; }   
    }
}
