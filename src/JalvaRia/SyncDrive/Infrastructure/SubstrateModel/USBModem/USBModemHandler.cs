/*
 * Abstract base for watching a USB modem: a subclass supplies Initialize, Release, Bearer, the
 * device name and CheckState. CheckState runs on every tick of a timer started by StartPolling, or
 * once on the caller's thread through CheckNow. It updates the shared _state and calls
 * fireOnUpdate or fireOnError, which reach the handlers added through registerEventHandlers.
 * Register handlers before polling starts, or early results have no listener. Dispose stops the
 * timer and then calls Release.
 */
using System;
using System.IO;
using System.Reflection;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.USBModem
{
    /// <summary>
    /// A fresh state reads as disconnected, NoService bearer, not roaming and an empty network
    /// name; DeviceConnected, Roaming and Network report these until a subclass changes them.
    /// </summary>
    public class USBModemState
    {
        public USBModemState()
        {
            Connected = false;
            Bearer = USBModemHandler.ConnectionType.NoService;
            Roaming = false;
            Network = "";
        }

        public bool Connected { get; set; }
        public USBModemHandler.ConnectionType Bearer { get; set; }
        public bool Roaming { get; set; }
        public string Network { get; set; }
    }

    public abstract class USBModemHandler : IDisposable
    {
        #region Static Methods

        /// <summary>
        /// USBModemDLL
        /// </summary>
        public const string USBModemDLL = "Infrastructure.ExtensibilityModel.VFUSBModem.dll";
        
        #endregion

        #region Delegates and Events

        /// <summary>
        /// These events stay null until a handler is registered; the fire methods check for null
        /// before raising them.
        /// </summary>
        public delegate void Update(USBModemState state);
        public event Update OnUpdate;
        public delegate void Error(ErrorCode errorcode);
        public event Error OnError;

        #endregion

        #region Enumerator definitions

        public enum ConnectionType
        {
            Unknown = 0,
            GPRS = 1,
            ThreeG = 2,
            HSDPA = 3,
            EDGE = 4,
            HSUPA = 5,
            HSPAPLUS = 6,
            HSPAPlusDual = 7,
            CSD = 8,
            WLAN = 9,
            HSCSD = 10,
            GSM = 11,
            NoService = 12,
            CDMA = 13,
            LTE = 14,

            // Names the modem plug-in uses, mapped onto the values above
            GSM_CSD = CSD,
            /// <summary>
            /// These aliases share values with the names above, so a switch with cases for both
            /// ThreeG and UMTS fails to compile as a duplicate case label.
            /// </summary>
            UMTS = ThreeG,
            WCDMA = ThreeG,
            HSDPAandHSUPA = HSUPA,
            HSPAPlus = HSPAPLUS
        }

        /// <summary>
        /// Progress states such as Searching and Connecting also travel through OnError, not only
        /// failures; eNoModem and USBModemNotAttached are both NoDevice (6).
        /// </summary>
        public enum ErrorCode
        {
            Searching = 0,
            Detected = 1,
            SearchingForNetwork = 2,
            Connecting = 3,
            Disconnecting = 4,
            NotConnected = 5,
            NoDevice = 6,
            NoSimCard = 7,
            NoService = 8,
            ManagerNotRunning = 9,

            // Names the modem plug-in and the tray observer use, mapped onto the values above
            USBModemSearching = Searching,
            USBModemDetected = Detected,
            USBModemSearchingForNetwork = SearchingForNetwork,
            USBModemStatusConnecting = Connecting,
            USBModemStatusDisconnecting = Disconnecting,
            USBModemNotAttached = NoDevice,
            USBModemSearchingForService = NoService,
            USB_NoSimCard = NoSimCard,
            USBModemVMCNotRunning = ManagerNotRunning,
            eNoModem = NoDevice,
            eNoSIM = NoSimCard,
            eDisconnecting = Disconnecting,
            eNoReply = ManagerNotRunning
        }
        #endregion

        public abstract bool Initialize();
        public abstract void Release();
        public abstract ConnectionType Bearer();
        public abstract string UserFriendlyUSBModemNameID();
        #region Property
        /// <summary>
        /// Both constructors set this to false and nothing in this class sets it to true, so a
        /// subclass has to set it.
        /// </summary>
        public bool Initialized { get; set; }
        #endregion

        #region public Methods
        public bool DeviceConnected
        {
            get { return _state.Connected; }
        }
        #endregion

        #region protected Methods

        protected abstract void CheckState();
        /// <summary>
        /// The same instance is mutated by CheckState and passed to OnUpdate handlers, so a handler
        /// sees later changes to it.
        /// </summary>
        protected USBModemState _state = null;
        #endregion

        #region private Methods

        /// <summary>
        /// This stays 0 with the parameterless constructor, and StartPolling would then set
        /// Interval to 0, which System.Timers.Timer rejects with ArgumentException.
        /// </summary>
        private int _pollingPeriod = 0;
        #endregion

        #region Variables private
        private System.Timers.Timer _timerPollState = null;
        #endregion
        protected USBModemHandler()
        {
            _state = new USBModemState();
            Initialized = false;
        }

        /// <summary>
        /// The period goes straight into Timer.Interval, so it is in milliseconds; for example,
        /// 5000 polls every 5 seconds.
        /// </summary>
        protected USBModemHandler(int pollingPeriod)
        {
            _state = new USBModemState();
            _pollingPeriod = pollingPeriod;
            Initialized = false;
        }

        #region static Methods
        /// <summary>
        /// Static method to get the application Path from the entry assembly location
        /// </summary>
        /// <returns>the application Path</returns>
        public static string ApplicationPath()
        {
            // GetEntryAssembly returns null when the code is hosted from unmanaged code, so the
            // executing assembly's folder is used instead.
            return Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);
        }

        /// <summary>
        /// Static method to check if VFUSBModem component is available
        /// </summary>
        /// <returns>if the component file exists in the application path</returns>
        public static bool IsUSBModemDLLPresent()
        {
            string dllPath = Path.Combine(ApplicationPath(), USBModemHandler.USBModemDLL);
            return File.Exists(dllPath);
        }
        #endregion

        #region public Methods
        /// <summary>
        /// Null handlers are skipped; registering the same handler twice subscribes it twice, so
        /// each event then calls it twice.
        /// </summary>
        public void registerEventHandlers(Update updateHandler, Error errorHandler)
        {
            if (updateHandler != null)
            {
                OnUpdate += updateHandler;
            }
            if (errorHandler != null)
            {
                OnError += errorHandler;
            }
        }
        /// <summary>
        /// Elapsed fires on a thread-pool thread and repeats, because AutoReset defaults to true;
        /// if CheckState runs longer than the interval, calls can overlap.
        /// </summary>
        public void StartPolling()
        {
            _timerPollState = new System.Timers.Timer();
            _timerPollState.Interval = _pollingPeriod;
            _timerPollState.Elapsed += new System.Timers.ElapsedEventHandler(TimerPollStateElapsed);
            _timerPollState.Start();

        }

        public bool Roaming()
        {
            return _state.Roaming;
        }

        public string Network()
        {
            return _state.Network;
        }
        #endregion
        #region private Methods
        private void TimerPollStateElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            CheckState();
        }
        #endregion
        #region protected Methods
        protected void fireOnUpdate()
        {
            if (OnUpdate != null)
                OnUpdate(_state);
        }

        protected void fireOnError(ErrorCode errorcode)
        {
            if (OnError != null)
                OnError(errorcode);
        }
        #endregion
        /// <summary>
        /// Runs CheckState on the caller's thread, possibly at the same time as a timer tick.
        /// </summary>
        public void CheckNow()
        {
            CheckState();
        }

        #region IDisposable Members

        /// <summary>
        /// The timer is disposed only if StartPolling ran, but Release is always called, even when
        /// Initialize never ran or returned false.
        /// </summary>
        public void Dispose()
        {
            if (_timerPollState != null)
            {
                _timerPollState.Dispose();
            }
            Release();
        }

        #endregion
    }
}
