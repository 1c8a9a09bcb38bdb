/*
 * Finds a COM-registered VMCAPI component through the registry, loads its managed assembly by file
 * path and drives it entirely through late-bound reflection, turning its modem status into the
 * generic USBModemHandler state and events. Initialize must succeed first: it resolves the
 * assembly path, creates an instance of the assembly's first type and keeps that object and its
 * Type in static fields shared by every handler instance. CheckState then calls ReadStates, and
 * ReadConnectionData when connected, and translates the results into _state fields plus
 * fireOnError or fireOnUpdate calls. Release calls Dispose on the object and clears the shared
 * fields, after which CheckState does nothing.
 */
using System;
using System.Reflection;
using Vodafone.Data;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.USBModem;

namespace JalvaRia.SyncDrive.Infrastructure.ExtensibilityModel.VFUSBModem
{
    /// <summary>
    /// Factory that hands callers this handler typed as the generic base, with pollingPeriod passed
    /// through to the base constructor.
    /// </summary>
    public static class Utility
    {
        public static USBModemHandler GetHandler(int pollingPeriod)
        {
            return new VFUSBModemHandler(pollingPeriod);
        }
    }

    public class VFUSBModemHandler : USBModemHandler
    {
        private const string USER_FRIENDLY_NAME_STRING_ID = "USBModemDescriptionVodafone";
        private const string PROGID = @"VMCAPI";

        /// <summary>
        /// Static, so one API object serves all handler instances, and Release on any instance
        /// clears it for all of them; the two fields are set and cleared together, and CheckState
        /// and Release act only when both are non-null.
        /// </summary>
        private static object _vmcAPI = null;
        private static Type _apiType = null;

        public VFUSBModemHandler() : base() { }
        public VFUSBModemHandler(int pollingPeriod) : base(pollingPeriod) { }

        /// <summary>
        /// Returns the local file path of the managed assembly registered for VMCAPI, or null when
        /// the InProcServer32 key is missing or has no CodeBase value.
        /// </summary>
        private string pathToAssembly()
        {
            string clsid = null;

            Microsoft.Win32.RegistryKey vmcAPIKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"VMCAPI\CLSID", false);
            if (vmcAPIKey != null)
            {
                // The default value is read with an empty-string fallback; if the VMCAPI\CLSID key
                // itself is missing, clsid stays null and string.Format inserts an empty string,
                // so the later lookup simply fails to open.
                clsid = (string)vmcAPIKey.GetValue("", "");
                Log.LogDebug0("clsid: " + clsid);
            }

            // A string ignores the B format specifier, so clsid is inserted as stored, braces
            // included. A 4-byte IntPtr means a 32-bit process, which reads CLSID directly; a
            // 64-bit process reads the Wow6432Node view where 32-bit registrations live.
            string subKey = System.IntPtr.Size == 4 ? string.Format(@"CLSID\{0:B}\InProcServer32", clsid)
                                                    : string.Format(@"Wow6432Node\CLSID\{0:B}\InProcServer32", clsid);

            Log.LogInformation("subKey Value: >" + subKey + "<");

            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(subKey, false);

            string filepath = null;

            if (key != null)
            {
                // a native component has no code base
                string value = key.GetValue("CodeBase", "").ToString();
                if (value.Length > 0)
                {
                    Uri uri = new System.Uri(value);
                    filepath = uri.LocalPath;
                }
            }
            else
            {
                Log.LogInformation("Failed to open key for: >" + subKey + "<");
            }

            return filepath;
        }

        /// <summary>
        /// Clears Initialized and the bearer before anything else, so every failure path returns
        /// false with the bearer at Unknown.
        /// </summary>
        public override bool Initialize()
        {
            Initialized = false;
            _state.Bearer = ConnectionType.Unknown;

            Type[] types = null;
            string path = pathToAssembly();

            Log.LogInformation("USBModem Assembly path: " + path);

            if (path != null && System.IO.File.Exists(path))
            {
                // LoadFrom and GetTypes run outside the try, so exceptions from them reach the
                // caller; only creating the instance is guarded.
                Assembly assembly = System.Reflection.Assembly.LoadFrom(path);
                types = assembly.GetTypes();

                try
                {
                    // Only the first type in the assembly is created, through its public
                    // parameterless constructor; an assembly with no types throws here and lands
                    // in the catch.
                    _vmcAPI = System.Activator.CreateInstance(types[0]);
                    if (_vmcAPI != null)
                    {
                        _apiType = types[0];
                        Initialized = true;
                    }
                    else
                    {
                        Log.LogError("Failed to create instance of VMCAPI object");
                    }
                }
                catch (Exception)
                {
                    Log.LogWarning("Error creating VMCAPI object");
                    _vmcAPI = null;
                    _apiType = null;
                }
            }
            else
            {
                Log.LogInformation(String.Format("Vodafone VMCAPI API DLL not found: {0}", path));
                _vmcAPI = null;
                _apiType = null;
            }

            return Initialized;
        }

        /// <summary>
        /// Does nothing unless initialized; calls the object's public Dispose by name, then clears
        /// the shared fields and Initialized so CheckState stops querying.
        /// </summary>
        public override void Release()
        {
            if (_apiType != null && _vmcAPI != null)
            {
                _apiType.InvokeMember("Dispose",
                                      BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public,
                                      null, _vmcAPI, null);

                _vmcAPI = null;
                _apiType = null;
                Initialized = false;
            }
        }

        /// <summary>
        /// Translates the Vodafone bearer enum to the generic one member by member; any value not
        /// listed, including ones added later, maps to Unknown.
        /// </summary>
        private ConnectionType MapVFBearerToGenericBearer(ConnectionData data)
        {
            switch (data.Bearer)
            {
                case Vodafone.Data.ConnectionType.GPRS:
                    return ConnectionType.GPRS;

                case Vodafone.Data.ConnectionType.GSM_CSD:
                    return ConnectionType.GSM_CSD;

                case Vodafone.Data.ConnectionType.UMTS:
                    return ConnectionType.UMTS;

                case Vodafone.Data.ConnectionType.EDGE:
                    return ConnectionType.EDGE;

                case Vodafone.Data.ConnectionType.HSCSD:
                    return ConnectionType.HSCSD;

                case Vodafone.Data.ConnectionType.WCDMA:
                    return ConnectionType.WCDMA;

                case Vodafone.Data.ConnectionType.HSDPA:
                    return ConnectionType.HSDPA;

                case Vodafone.Data.ConnectionType.HSUPA:
                    return ConnectionType.HSUPA;

                case Vodafone.Data.ConnectionType.HSDPAandHSUPA:
                    return ConnectionType.HSDPAandHSUPA;

                case Vodafone.Data.ConnectionType.HSPAPlus:
                    return ConnectionType.HSPAPlus;

                case Vodafone.Data.ConnectionType.CDMA:
                    return ConnectionType.CDMA;

                case Vodafone.Data.ConnectionType.LTE:
                    return ConnectionType.LTE;

                default:
                    return ConnectionType.Unknown;
            }
        }

        /// <summary>
        /// Returns the cached bearer, which only the Connected branch of CheckState updates; other
        /// states leave the last value in place until Initialize resets it.
        /// </summary>
        public override ConnectionType Bearer()
        {
            return _state.Bearer;
        }

        public override string UserFriendlyUSBModemNameID()
        {
            return USER_FRIENDLY_NAME_STRING_ID;
        }

        /// <summary>
        /// Each call reads the current VMC state once and reports it: every non-connected state
        /// sets Connected to false and raises a matching error code, while a confirmed connection
        /// fills in the connection details and raises an update.
        /// </summary>
        protected override void CheckState()
        {
            if (_apiType != null && _vmcAPI != null)
            {
                try
                {
                    Vodafone.Data.States state = (Vodafone.Data.States)_apiType.InvokeMember("ReadStates",
                       BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public,
                       null, _vmcAPI, null);

                    // When the VMC application is not started, only an error is raised;
                    // _state.Connected keeps whatever value it had.
                    if (state.VmcStarted == true)
                    {
                        // A state not named below matches no case, so _state stays unchanged and
                        // no event is raised.
                        switch (state.State)
                        {
                            case Vodafone.Data.State.SearchingForModem: // USBModem being searched for.

                                Log.LogDebug0("Searching for USBModem...");

                                _state.Connected = false;
                                fireOnError(ErrorCode.USBModemSearching);

                                break;

                            case Vodafone.Data.State.ModemAttached: // USBModem detected
                                Log.LogDebug0("USBModem detected...");

                                _state.Connected = false;
                                fireOnError(ErrorCode.USBModemDetected);

                                break;

                            case Vodafone.Data.State.SearchingForNetwork: // Searching for Network.
                                Log.LogDebug0("Searching for network...");

                                _state.Connected = false;
                                fireOnError(ErrorCode.USBModemSearchingForNetwork);

                                break;

                            case Vodafone.Data.State.Connecting: // USBModem Connecting
                                Log.LogDebug0("USBModem connecting...");

                                _state.Connected = false;
									fireOnError(ErrorCode.USBModemStatusConnecting);

                                break;

                            case Vodafone.Data.State.Connected: // USBModem Connected
                                Vodafone.Data.ConnectionData connectionState;
                                Log.LogDebug0("Entering USBModem State.Connected");

                                // A second late-bound call fetches connection details, whose own
                                // ConnectionState is checked again because it can disagree with
                                // the overall state read above.
                                connectionState = (Vodafone.Data.ConnectionData)_apiType.InvokeMember("ReadConnectionData",
                                    BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public,
                                    null, _vmcAPI, null);

                                if (connectionState.ConnectionState == Vodafone.Data.State.NotAttached)
                                {
                                    _state.Connected = false;
                                    fireOnError(ErrorCode.USBModemNotAttached);
                                }
                                else if (connectionState.ConnectionState == Vodafone.Data.State.Connected)
                                {
                                    // The only place that sets Connected to true and refreshes
                                    // bearer, roaming and network, and the only path that calls
                                    // fireOnUpdate.
                                    _state.Connected = true;
                                    _state.Bearer    = MapVFBearerToGenericBearer(connectionState);
                                    _state.Roaming   = connectionState.Roaming;
                                    _state.Network   = connectionState.NetworkString;

                                    fireOnUpdate();
                                }
                                else
                                {
                                    // Any detail state other than NotAttached or Connected is
                                    // reported the same way as SearchingForService.
                                    _state.Connected = false;
                                    fireOnError(ErrorCode.USBModemSearchingForService);
                                }

                                Log.LogDebug0("Leaving USBModem State.Connected");
                                break;

                            case Vodafone.Data.State.Disconnecting: // USBModem Disconnecting
                                Log.LogDebug0("USBModem disconnecting...");

                                _state.Connected = false;
                                fireOnError(ErrorCode.USBModemStatusDisconnecting);

                                break;

                            case Vodafone.Data.State.SearchingForService: // USBModem not connected
                                Log.LogDebug0("USBModem not connected to Vodafone service.");

                                _state.Connected = false;
                                fireOnError(ErrorCode.USBModemSearchingForService);
                                break;

                            case Vodafone.Data.State.NoSimCard: // No Sim Card in the USBModem
                                Log.LogDebug0("No SIM Card in USB Modem...");

                                _state.Connected = false;
                                fireOnError(ErrorCode.USB_NoSimCard);
                                break;

                            case Vodafone.Data.State.NotAttached: // USBModem not attached
                                Log.LogDebug0("USBModem not attached...");

                                _state.Connected = false;
                                fireOnError(ErrorCode.USBModemNotAttached);

                                break;
                        }
                    }
                    else
                    {
                        Log.LogDebug0("VMC server application is not running...");
                        fireOnError(ErrorCode.USBModemVMCNotRunning);
                    }
                }
                catch(Exception ex)
                {
                    // Any exception from either late-bound call, such as a missing member or a
                    // failure inside the API, is reported as the VMC not running, with _state left
                    // unchanged.
                    Log.LogError("Exception calling VMB API method.", ex);

                    fireOnError(ErrorCode.USBModemVMCNotRunning);
                }
            }
        }

    }
}
