using System;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.AppUpdate
{
    //these classes for wrapping read of data from config file into nicer syntax for use in the rest of the code

    class sncConfigData
    {
        sncConfig _rawData;

        public sncConfigData(sncConfig data)
        {
            _rawData = data;
        }

        public int Version
        {
            get {
                return Convert.ToInt32(_rawData.version);
            }
        }

        public bool Roaming
        {
            get
            {
                return Convert.ToBoolean(_rawData.roaming);
            }
        }

        public string CarriersFile
        {
            get
            {
                return _rawData.carriers;
            }
        }

        public string ConfigFile
        {
            get
            {
                return _rawData.config;
            }
        }

        public string ApplicationUpdateFile
        {
            get
            {
                return _rawData.appupdate;
            }
        }
    }
}
