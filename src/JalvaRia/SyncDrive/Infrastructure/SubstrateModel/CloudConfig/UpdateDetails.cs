/*
 * Holds the client update entry filled by SNCConfig.LoadUpdateDetails: version, update location,
 * the Mandatory value and the description, all kept as unparsed strings. Being [Serializable], its
 * private fields travel inside SNCConfig's serialized bytes.
 */
using System;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig
{
    [Serializable()]
    public class UpdateDetails : ConfigItem
    {
        private String _version;
        private String _updatelocation;
        private String _mandatory;
        private String _description;

        public String Version
        {
            get { return _version; }
            set { _version = value; }
        }

        public String UpdateLocation
        {
            get { return _updatelocation; }
            set { _updatelocation = value; }
        }

        public String Mandatory
        {
            get { return _mandatory; }
            set { _mandatory = value; }
        }

        public String Description
        {
            get { return _description; }
            set { _description = value; }
        }
    }
}
