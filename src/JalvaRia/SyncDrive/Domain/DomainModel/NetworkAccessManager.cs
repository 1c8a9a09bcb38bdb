/*
 * Gates the sync engine's network use on a set of state flags. The flags are fed by Windows power
 * and session events, by network availability and address changes, and by calls that pause the
 * engine or enable comms. The constructor subscribes to these events and Dispose unsubscribes
 * them. Initialize must run before any network event or status recompute, because the handlers
 * read the hardware checker and UpdateActiveStatus notifies the observer, and Initialize sets
 * both. Every flag change ends in UpdateActiveStatus, which ANDs all the flags into
 * AllowNetworkAccess, starts or stops processing and vault polling, and publishes a
 * CommsChangedFeatureEvent.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using Microsoft.Win32;
using JalvaRia.Common;
 
namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// determines if network access should be allowed
    /// </summary>
    public class NetworkAccessManager : IFeatureManager, IDisposable
    {
        /// <summary>
        /// Receives the CommsChangedFeatureEvent notifications; set only by Initialize.
        /// </summary>
        private IObserver<IFeatureEvent> _observer;
        /// <summary>
        /// Created in Initialize; reports whether a usable adapter is up and whether only a modem
        /// is connected.
        /// </summary>
        private NetworkHardwareCheck _hardwareCheck;
        
        /// <summary>
        /// Holds the result of the last flag conjunction; StatusQuery reads it and each published
        /// event carries it.
        /// </summary>
        public bool AllowNetworkAccess { get; private set; }
        public bool DisablePipes { get; set; }
        public bool IsInitialized { get; set; }
        public bool IsNotPaused { get; set; }
        public bool IsConnected { get; set; }
        public bool IsPowered { get; set; }
        public bool IsSessionUnlocked { get; set; }
        public bool IsSessionLoggedOn { get; set; }
        /// <summary>
        /// Starts false and changes only through EnableComms, DisableComms and ToggleCommsEnabled,
        /// so network access stays off until one of those turns it on.
        /// </summary>
        public bool IsCommsEnabled { get; private set; }

        public bool UsingModem
        {
            get
            {
                // Reflects the most recent CheckAdapterStatus call; reading it before Initialize
                // dereferences a checker that has not been created.
                return (_hardwareCheck.UsingUSBModem);
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public NetworkAccessManager()
        {
            // StatusQuery shows this initial true, but it lasts only until the first
            // UpdateActiveStatus, which yields false while IsInitialized and IsCommsEnabled are
            // still false.
            AllowNetworkAccess = true;
            IsNotPaused = true;
            IsConnected = false;
            IsPowered = true;
            IsSessionUnlocked = true;
            IsSessionLoggedOn = true;
            IsInitialized = false;

            // These static system events keep a reference to this instance until Dispose removes
            // the handlers.
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            SystemEvents.SessionEnded += SystemEvents_SessionEnded;
            NetworkChange.NetworkAvailabilityChanged +=NetworkChange_NetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
        }

        #region IFeatureManager members
        public string Title
        {
            get { return ("NetworkAccessManager"); }
        }

        /// <summary>
        /// The observable argument is not used; only the observer is kept. Connectivity is sampled
        /// once here so that IsConnected is correct before any change event fires.
        /// </summary>
        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
            if (observer == null)
                throw new ArgumentNullException("observer");
            _observer = observer;
            _hardwareCheck = new NetworkHardwareCheck();
            IsConnected = _hardwareCheck.CheckAdapterStatus();
        }

        public void StatusQuery(TextWriter writer)
        {
            writer.WriteLine("Allow Comms = " + (AllowNetworkAccess ? "TRUE" : "FALSE"));
            writer.WriteLine("DisablePipes = " + (DisablePipes ? "TRUE" : "FALSE"));
            writer.WriteLine("IsInitialized = " + (IsInitialized ? "TRUE" : "FALSE"));
            writer.WriteLine("IsNotPaused = " + (IsNotPaused ? "TRUE" : "FALSE"));
            writer.WriteLine("IsConnected = " + (IsConnected ? "TRUE" : "FALSE"));
            writer.WriteLine("IsPowered = " + (IsPowered ? "TRUE" : "FALSE"));
            writer.WriteLine("IsSessionUnlocked = " + (IsSessionUnlocked ? "TRUE" : "FALSE"));
            writer.WriteLine("IsSessionLoggedOn = " + (IsSessionLoggedOn ? "TRUE" : "FALSE"));
            writer.WriteLine("IsCommsEnabled = " + (IsCommsEnabled ? "TRUE" : "FALSE"));
        }

        public void Dispose()
        {
            SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
            SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
            SystemEvents.SessionEnded -= SystemEvents_SessionEnded;
            NetworkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
        }

        #endregion

        #region Comms Enabled

        /// <summary>
        /// Session end only marks the watched folders as exiting; unlike lock or logoff, it does
        /// not recompute access.
        /// </summary>
        void SystemEvents_SessionEnded(object sender, SessionEndedEventArgs e)
        {
            Log.LogInformation("ProviderManager.SystemEvents_SessionEnded called");
            DomainDirector.WatchedFoldersCollection.IsExiting=true;

        }

        /// <summary>
        /// After access is recomputed, the mapped drive manager is handed its current root status
        /// so the drive state reflects the change; the three comms methods below follow the same
        /// order.
        /// </summary>
        public void TogglePause()
        {
            IsNotPaused = !IsNotPaused;
            UpdateActiveStatus();
            DomainDirector.MappedDriveManager._db_OnRootStatus(DomainDirector.MappedDriveManager.RootStatus);
        }
        public void EnableComms()
        {
            // UpdateActiveStatus overwrites this assignment at once, and the result is still false
            // unless every other flag is true.
            AllowNetworkAccess = true;
            IsCommsEnabled = true;
            UpdateActiveStatus();
            DomainDirector.MappedDriveManager._db_OnRootStatus(DomainDirector.MappedDriveManager.RootStatus);
        }

        public void DisableComms()
        {
            AllowNetworkAccess = false;
            IsCommsEnabled = false;
            UpdateActiveStatus();
            DomainDirector.MappedDriveManager._db_OnRootStatus(DomainDirector.MappedDriveManager.RootStatus);
        }

        /// <summary>
        /// Flips only IsCommsEnabled; AllowNetworkAccess comes from the recompute that follows.
        /// </summary>
        public void ToggleCommsEnabled()
        {
            IsCommsEnabled = !IsCommsEnabled;
            UpdateActiveStatus();
            DomainDirector.MappedDriveManager._db_OnRootStatus(DomainDirector.MappedDriveManager.RootStatus);
        }

        /// <summary>
        /// Recomputes AllowNetworkAccess from the current state and starts or stops syncing accordingly.
        /// </summary>
        public void UpdateActiveStatus()
        {
            // Need to sleep here to give Windows a chance to update default.gateway and dhcp related fields
            // after a reconnection (Ethernet, Wi-Fi); otherwise, something goes south
            Thread.Sleep(500);
            
            // All seven flags must be true. For example, after Initialize with a connected
            // adapter, IsInitialized set and EnableComms called, locking the session makes
            // IsSessionUnlocked false. The result is then false, so syncing stops until the
            // session is unlocked.
            AllowNetworkAccess = IsInitialized && IsNotPaused && IsPowered && IsConnected && IsSessionLoggedOn && IsSessionUnlocked && IsCommsEnabled;

            Log.LogInformation("In UpdateActiveStatus: AllowNetworkAccess = " + AllowNetworkAccess.ToString());
            Log.LogInformation("IsInitialized = " + IsInitialized.ToString() + "; IsNotPaused = " + IsNotPaused.ToString() + "; IsPowered = " + IsPowered.ToString() +
                "; IsConnected = " + IsConnected.ToString() + "; IsSessionLoggedOn = " + IsSessionLoggedOn.ToString() + "; IsSessionUnlocked = " + IsSessionUnlocked.ToString()+
                "; IsCommsEnabled = " + IsCommsEnabled.ToString());
            
            // Start or stop is called on every recompute, even when the value has not changed, so
            // the engine can receive repeated calls of the same kind.
            if (AllowNetworkAccess)
            {
                DomainDirector.SyncDriveEngine.StartProcessing();
                DomainDirector.SyncDriveEngine.StartPollingTheVault();
            }
            else
            {
                DomainDirector.SyncDriveEngine.StopProcessing();
                DomainDirector.SyncDriveEngine.StopPollingTheVault();
            }

            // Published on every recompute, whether or not the value changed.
            _observer.OnNext(new CommsChangedFeatureEvent(this, AllowNetworkAccess));
        }
        #endregion

        #region Private Method Event Handlers
        internal void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            Log.LogDebug0("SystemEvents_SessionSwitch");
            // Only lock, unlock, logon and logoff change a flag and recompute; console, remote and
            // remote-control switches are only logged.
            switch (e.Reason)
            {
                case SessionSwitchReason.ConsoleConnect:
                    Log.LogDebug0("ConsoleConnect");
                    break;  
                case SessionSwitchReason.ConsoleDisconnect:
                    Log.LogDebug0("ConsoleDisconnect");
                    break;  
                case SessionSwitchReason.RemoteConnect:
                    Log.LogDebug0("RemoteConnect");
                    break;  
                case SessionSwitchReason.RemoteDisconnect:
                    Log.LogDebug0("RemoteDisconnect");
                    break;
                case SessionSwitchReason.SessionLock:
                    IsSessionUnlocked = false;
                    UpdateActiveStatus();
                    Log.LogDebug0("SessionLock");
                    break;
                case SessionSwitchReason.SessionLogoff:
                    IsSessionLoggedOn = false;
                    UpdateActiveStatus();
                    Log.LogDebug0("SessionLogoff");
                    break;
                case SessionSwitchReason.SessionLogon:
                    IsSessionLoggedOn = true;
                    UpdateActiveStatus();
                    Log.LogDebug0("SessionLogon");
                    break;
                case SessionSwitchReason.SessionRemoteControl:
                    Log.LogDebug0("SessionRemoteControl");
                    break;
                case SessionSwitchReason.SessionUnlock:
                    IsSessionUnlocked = true;
                    UpdateActiveStatus();
                    Log.LogDebug0("SessionUnlock");
                    break;
                default:
                    break;
            }
        }

        internal void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            Log.LogDebug0("PowerModeChanged: " + e.Mode.ToString());
            // Only Suspend and Resume change IsPowered; other modes are logged and otherwise
            // ignored.
            switch (e.Mode)
            {
                case PowerModes.Suspend:
                    IsPowered = false;
                    UpdateActiveStatus();
		            break;
                case PowerModes.Resume:
                    IsPowered = true;
                    UpdateActiveStatus();
                    break;
            }
        }

        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            Log.LogInformation("NetworkChange_NetworkAvailabilityChanged - IsAvailable = " + e.IsAvailable.ToString());
            bool adapterStatus = _hardwareCheck.CheckAdapterStatus();
            // Connection restored is raised only on a transition: the manager was disconnected,
            // the network is now available, and the adapter check finds a usable adapter.
            if (!IsConnected && e.IsAvailable)
            {
                if (adapterStatus)
                {
	                // just became connected
			        DomainDirector.SyncDriveEngine.RaiseConnectionRestored();                    
                }
             }
            // If availability is false, the manager is disconnected whatever the adapter check
            // says; if it is true, the adapter check decides.
            IsConnected = (e.IsAvailable ? adapterStatus : false);
            // Raised whenever the result is disconnected, including when it was already
            // disconnected, so repeated events raise it repeatedly.
            if (!IsConnected)
            {
                // just lost connection
                DomainDirector.SyncDriveEngine.RaiseConnectionLost();
            }
            UpdateActiveStatus();
        }

        /// <summary>
        /// Follows the same steps as the availability handler, but reads availability directly
        /// because this event carries no status.
        /// </summary>
        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            Log.LogInformation("NetworkChange_NetworkAddressChanged");
            bool adapterStatus = _hardwareCheck.CheckAdapterStatus();
            bool isNetworkAvailable = NetworkInterface.GetIsNetworkAvailable();
            if (!IsConnected)
            {
                if (isNetworkAvailable)
                {
                    if (adapterStatus)
                    {
                        // just became connected
                        DomainDirector.SyncDriveEngine.RaiseConnectionRestored();
                    }
                }
            }
            IsConnected = (isNetworkAvailable ? adapterStatus : false);
            if (!IsConnected)
            {
                // just lost connection
                DomainDirector.SyncDriveEngine.RaiseConnectionLost();
            }
            UpdateActiveStatus();
        }
        #endregion

        #region Nested types
        /// <summary>
        /// Sent to the observer after each recompute; Connected carries the new AllowNetworkAccess
        /// value and Detail holds its text form.
        /// </summary>
        public class CommsChangedFeatureEvent : FeatureEventBase
        {
            public bool Connected { get; private set; }

            public CommsChangedFeatureEvent(IFeatureManager manager, bool status)
                : base(manager)
            {
                Connected = status;
                Summary = "Comms Changed";
                Detail = status.ToString();
            }
        }
        #endregion

    }
}
