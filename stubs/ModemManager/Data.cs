// Stand-in for the USB modem manager's data types, in the namespace the modem plug-in imports.
namespace Vodafone.Data
{
    #region Enumerations

    /// <summary>
    /// Modem / connection state.
    /// </summary>
    public enum State
    {
        NotAttached,
        SearchingForModem,
        ModemAttached,
        NoSimCard,
        SearchingForNetwork,
        SearchingForService,
        Connecting,
        Connected,
        Disconnecting
    }

    /// <summary>
    /// Radio bearer of a connection.
    /// </summary>
    public enum ConnectionType
    {
        GPRS,
        GSM_CSD,
        UMTS,
        EDGE,
        HSCSD,
        WCDMA,
        HSDPA,
        HSUPA,
        HSDPAandHSUPA,
        HSPAPlus,
        CDMA,
        LTE
    }

    #endregion

    #region Data classes

    /// <summary>
    /// Answer of ReadStates.
    /// </summary>
    public class States
    {
        /// <summary>
        /// Whether the manager application runs.
        /// </summary>
        public bool VmcStarted { get; set; }

        /// <summary>
        /// The modem's state.
        /// </summary>
        public State State { get; set; }
    }

    /// <summary>
    /// Answer of ReadConnectionData.
    /// </summary>
    public class ConnectionData
    {
        /// <summary>
        /// State of the connection.
        /// </summary>
        public State ConnectionState { get; set; }

        /// <summary>
        /// Radio bearer in use.
        /// </summary>
        public ConnectionType Bearer { get; set; }

        /// <summary>
        /// Whether the modem is roaming.
        /// </summary>
        public bool Roaming { get; set; }

        /// <summary>
        /// Name of the network.
        /// </summary>
        public string NetworkString { get; set; }
    }

    #endregion
}
