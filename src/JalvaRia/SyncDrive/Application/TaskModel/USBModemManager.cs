/*
 * Loads an optional USB modem plug-in assembly, builds its handler through a static GetHandler
 * factory found by reflection, and forwards the handler's update and error callbacks as feature
 * events to the observer kept by Initialize. Initialize must therefore run before Activate.
 * _theUSBModem is the shared handler; it stays null when the DLL or configuration is missing or
 * loading throws, and DeviceConnected and ShowUSBModemNotificationIfNeeded then treat the modem as
 * absent. The first tray notification is delayed five seconds by a timer, after which
 * ShowNotification is set.
 */
using System;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Timers;


using JalvaRia.Common;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.USBModem;

using JalvaRia.SyncDrive.Domain.DomainModel;

namespace JalvaRia.SyncDrive.Application.TaskModel
{
    public class USBModemManager : IFeatureManager, IDisposable
    {
        public bool ShowNotification { get; set; }

        public USBModemHandler ModemHandler
        {
            get
            {
                return this._theUSBModem;
            }
        }

        public string Title
        {
            get { return "USBModemManager"; }
        }

        public bool DeviceConnected
        {
            get
            {
                if (_theUSBModem == null)
                    return false;

                return _theUSBModem.DeviceConnected;
            }
        }

        /// <summary>
        /// Only the observer is kept. Resetting ShowNotification lets the next
        /// ShowUSBModemNotificationIfNeeded call start the delayed warning.
        /// </summary>
        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
            if (observer == null)
            {
                throw new ArgumentNullException("USBModemManager observer");
            }

            _observer = observer;
            ShowNotification = false;
        }

        public void StatusQuery(System.IO.TextWriter writer)
        {
        }

        /// <summary>
        /// IDisposable
        /// </summary>
        public void Dispose()
        {
            if (_theUSBModem != null)
                _theUSBModem.Dispose();
        }

        /// <summary>
        /// Every failure inside the try is only logged. If Initialize fails, the handler stays
        /// assigned but never polls.
        /// </summary>
        public void Activate()
        {
            Type[] pluginTypes = null;

            if (USBModemHandler.IsUSBModemDLLPresent() == true)
            {
                String dllPath = Path.Combine(USBModemHandler.ApplicationPath(), USBModemHandler.USBModemDLL);
                try
                {
                    Assembly pluginlibrary = Assembly.LoadFrom(dllPath);
                    pluginTypes = pluginlibrary.GetTypes();
                    if (InfrastructureDirector.PersistenceManager.Configuration != null)
                    {
                        // The poll period is passed as the only argument to GetHandler.
                        int heartBeat = InfrastructureDirector.PersistenceManager.Configuration.GetModemPollPeriod();
                        // GetHandler is a static factory method of one of the plug-in's types
                        Type factory = Array.Find(pluginTypes, t => t.GetMethod("GetHandler", BindingFlags.Public | BindingFlags.Static) != null);
                        // If no plug-in type has a public static GetHandler, factory is null and
                        // this line throws. If the result is not a USBModemHandler, the cast
                        // throws. The catch below logs either case.
                        _theUSBModem = (USBModemHandler)factory.InvokeMember("GetHandler", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static, Type.DefaultBinder, null, new object[] { heartBeat });
                        if (_theUSBModem != null)
                        {
                            // Callbacks are registered before Initialize and CheckNow, so any
                            // update those raise can already be forwarded.
                            _theUSBModem.registerEventHandlers(new USBModemHandler.Update(this.USBModemStateOnUpdate), new USBModemHandler.Error(this.USBModemStateOnError));
                            if (_theUSBModem.Initialize() == false)
                            {
                                Log.LogDebug0("Failed to initialize the USB Modem Handler - assume no USB modem in use");
                            }
                            else
                            {
                                // CheckNow takes an immediate reading before periodic polling
                                // begins.
                                _theUSBModem.CheckNow();
                                _theUSBModem.StartPolling();
                            }
                        }
                    }
                    else
                    {
                        Log.LogWarning("Unable to load configuration for USB Modem poll period");
                    }

                }
                catch (Exception e)
                {
                    Log.LogError("Exception whilst instantiating the USB Modem Handler\n\n", e);
                    // Reflection wraps an exception thrown inside GetHandler in a
                    // TargetInvocationException. Its InnerException holds the actual cause, so it
                    // is logged too.
                    if (e.InnerException != null)
                    {
                        Log.LogError("Inner Exception:\n\n", e.InnerException);
                    }
                }
            }
            else
            {
                Log.LogInformation("No USB Modem Handler found");
            }
        }

        /// <summary>
        /// Carries the handler's error code to observers. Detail embeds the code's name.
        /// </summary>
        public class USBModemErrorEvent : FeatureEventBase
        {
            public USBModemHandler.ErrorCode Code { get; private set; }

            public USBModemErrorEvent(IFeatureManager manager, USBModemHandler.ErrorCode errorcode)
                : base(manager)
            {
                this.Code = errorcode;
                Summary = "USB Modem state updated.";
                Detail = "Modem state: " + this.Code;
            }

        }

        /// <summary>
        /// Roaming is false when the notification fires because sync pauses on any USB modem use.
        /// It is true when it fires because the modem is roaming and sync pauses when roaming.
        /// </summary>
        public class USBModemFireSystraytNotificationEvent : FeatureEventBase
        {
            public bool Roaming { get; private set; }
            public USBModemFireSystraytNotificationEvent(IFeatureManager manager, bool roaming)
                : base(manager)
            {
                this.Roaming = roaming;
                Summary = "USB Modem fire one-shot notification.";
                Detail = "Notification: " + this.Roaming;
            }
        }

        public class USBModemStateUpdateEvent : FeatureEventBase
        {
            public USBModemState State { get; private set; }
            public USBModemStateUpdateEvent(IFeatureManager manager, USBModemState state)
                : base(manager)
            {
                this.State = state;
                Summary = "USB Modem state updated.";
                Detail = "Modem connected: " + this.State.Connected +
                    ", bearer : " + this.State.Bearer +
                    ", roaming: " + this.State.Roaming +
                    ", network: " + this.State.Network;
            }

        }

        private IObserver<IFeatureEvent> _observer;
        private USBModemHandler _theUSBModem = null;
        /// <summary>
        /// Created anew on each call that starts the delayed warning. OneShotUSBModemWarning
        /// disposes it.
        /// </summary>
        private System.Timers.Timer _timerUSBWarningAtStartUp = null;

        /// <summary>
        /// Called by the handler through the delegate registered in Activate. It relies on
        /// _observer set by Initialize.
        /// </summary>
        public void USBModemStateOnError(USBModemHandler.ErrorCode errorcode)
        {
            Log.LogInformation("USB Modem error detected...");
            this._observer.OnNext(new USBModemErrorEvent(this, errorcode));
        }

        public void USBModemStateOnUpdate(USBModemState state)
        {
            Log.LogInformation("Update available...");
            this._observer.OnNext(new USBModemStateUpdateEvent(this, state));
        }

        /// <summary>
        /// The first call with a connected modem starts the timer. Any other call, including a
        /// first call with no device connected, just sets ShowNotification, so no warning is ever
        /// scheduled afterwards.
        /// </summary>
        public void ShowUSBModemNotificationIfNeeded()
        {
            if (_theUSBModem != null)
            {
                if ((!this.ShowNotification) && (_theUSBModem.DeviceConnected))
                {
                    /* do not fire USB Modem Notification at start up time.
                     * At start up time it give the USB Modem enough time to connect
                     * to network
                     */
                    _timerUSBWarningAtStartUp = new System.Timers.Timer();
                    // 5000 ms is five seconds. AutoReset defaults to true, so Elapsed would recur
                    // every five seconds; it fires once only because OneShotUSBModemWarning
                    // disposes the timer.
                    this._timerUSBWarningAtStartUp.Interval = 5000;
                    this._timerUSBWarningAtStartUp.Elapsed += new System.Timers.ElapsedEventHandler(OneShotUSBModemWarning);
                    this._timerUSBWarningAtStartUp.Start();
                }
                else
                {
                    this.ShowNotification = true;
                }
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so this runs off the
        /// caller's thread.
        /// </summary>
        private void OneShotUSBModemWarning(object sender, System.Timers.ElapsedEventArgs e)
        { 
            // The two registry checks cannot both pass. With pause-on-USB-modem set, a non-roaming
            // notification fires. Otherwise, a roaming notification fires only when the modem
            // reports roaming and pause-when-roaming is set.
            if (InfrastructureDirector.PersistenceManager.Registry.PauseSyncOnUsingUSBModem == true)
            {
                _observer.OnNext(new USBModemFireSystraytNotificationEvent(this, false));
            }

            if (InfrastructureDirector.PersistenceManager.Registry.PauseSyncOnUsingUSBModem == false)
            {
                if ((_theUSBModem.Roaming() == true) && (InfrastructureDirector.PersistenceManager.Registry.PauseSyncWhenRoaming == true))
                {
                    _observer.OnNext(new USBModemFireSystraytNotificationEvent(this, true));
                }
            }
            // Setting this before disposing the timer means later calls to
            // ShowUSBModemNotificationIfNeeded take its else branch.
            ShowNotification = true;

            // stop the timer.
            this._timerUSBWarningAtStartUp.Dispose();
        }
 

    }
}
