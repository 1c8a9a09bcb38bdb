/*
 * Pauses and resumes syncing in response to USB modem events. While the network manager reports a
 * modem in use, a connected modem pauses comms if the registry asks to pause on mobile broadband,
 * or when roaming if pausing while roaming is set. Any other state turns comms back on. The
 * balloon for each pause reason is shown once and rearmed only when a modem error event arrives.
 * Errors are logged and always re-enable comms, and a separate event type shows a pause balloon on
 * request.
 */
using System;
using JalvaRia.Common;

using JalvaRia.SyncDrive.Application.TaskModel;
using static JalvaRia.SyncDrive.Application.TaskModel.USBModemManager;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.USBModem;
using JalvaRia.SyncDrive.UX.InteractionModel.Desktop;
using System.Globalization;
using System.Threading;

namespace SyncDrive
{

    public class SysTrayUSBModemObserver : IObserver<IFeatureEvent>
    {

        #region Data members
        /// <summary>
        /// Once set, later connections pause silently until HandleError clears both flags.
        /// </summary>
        private bool _warnedMobileBroadband = false;
        private bool _warnedRoaming = false;
		
        #endregion

        #region Public interfaces

        public void OnCompleted() { }

        public void OnError(Exception error) { }

        /// <summary>
        /// Dispatches by runtime type; null and unrecognised events are ignored.
        /// </summary>
        public void OnNext(JalvaRia.Common.IFeatureEvent t)
        {
            if (t != null) {
                if (t is USBModemStateUpdateEvent) {
                    HandleEvent((USBModemStateUpdateEvent)t);
                } else if (t is USBModemErrorEvent) {
                    HandleError((USBModemErrorEvent)t);
                } else if (t is USBModemFireSystraytNotificationEvent) {
                    HandleFireNotificationEvent((USBModemFireSystraytNotificationEvent)t);
                }
            }
        }

        #endregion

        #region Helper functions

        private void HandleEvent(USBModemStateUpdateEvent theEvent)
        {
            if (DomainDirector.NetworkAccessManager.UsingModem) {
        		string langToUse = InfrastructureDirector.PersistenceManager.Registry.LanguageToUse;
        		if (!String.IsNullOrEmpty(langToUse)) {
        			CultureInfo ci = new CultureInfo(langToUse);
					Thread.CurrentThread.CurrentUICulture = ci;
				}
            	
                if (theEvent.State.Connected) {
                    // The mobile-broadband setting is checked first, so when it is on, a roaming
                    // connection gets the broadband balloon, not the roaming one.
                    if (InfrastructureDirector.PersistenceManager.Registry.PauseSyncOnUsingUSBModem) {
                        // The flag is set even when ShowNotification is off, so turning
                        // notifications on later does not bring back a warning already skipped.
                        if (!_warnedMobileBroadband) {
                            if (ApplicationDirector.USBModemManager.ShowNotification) 
                                NotificationProvider.NotificationForPausedOnMobileBroadband();
                            _warnedMobileBroadband = true;
                        }
                        // Passes false to the pause menu item, and skips this when no settings
                        // form exists yet.
                        if (Program.SettingsFormInstance != null) 
                            Program.SettingsFormInstance.TogglePauseSyncingMenuItem(false);
                        DisableComms();
                        // Returning here skips the EnsureCommsEnabled call at the end, which would
                        // otherwise undo the pause.
                        return;
                    } else if (theEvent.State.Roaming && InfrastructureDirector.PersistenceManager.Registry.PauseSyncWhenRoaming) {
                        if ( InfrastructureDirector.PersistenceManager.Registry.PauseSyncWhenRoaming &&  !_warnedRoaming) {
                            if (ApplicationDirector.USBModemManager.ShowNotification) 
                                NotificationProvider.NotificationForPausedWhileRoaming();
                            _warnedRoaming = true;
                        }
                        if (Program.SettingsFormInstance != null) 
                            Program.SettingsFormInstance.TogglePauseSyncingMenuItem(false);
                        DisableComms();
                        return;
                    }
                }
            }
            // Reached when no modem is in use, when the modem is disconnected, or when neither
            // pause rule applies, so comms are resumed.
            EnsureCommsEnabled();
        }

        private void HandleError(USBModemErrorEvent theError)
        {
            switch(theError.Code)
            {
                case USBModemHandler.ErrorCode.eNoModem:
                    Log.LogInformation("No USB modem attached to the PC.");
                    break;
                case USBModemHandler.ErrorCode.eNoSIM:
                    Log.LogInformation("No SIM card installed in the USB modem.");
                    break;
                case USBModemHandler.ErrorCode.eDisconnecting:
                    Log.LogInformation("USB modem disconnecting...");
                    break;
                case USBModemHandler.ErrorCode.eNoReply:
                default:
                    Log.LogInformation("The service monitoring the USB modem is not running.");
                    break;
            }
            // Any error, including an unknown code, rearms both warnings and resumes comms.
            _warnedMobileBroadband = _warnedRoaming = false;
            EnsureCommsEnabled();
        }

        /// <summary>
        /// ToggleCommsEnabled flips the state, so both helpers check IsCommsEnabled first; calling
        /// either one twice leaves comms where the first call put them.
        /// </summary>
        private void EnsureCommsEnabled()
        {
            if (DomainDirector.NetworkAccessManager != null && !DomainDirector.NetworkAccessManager.IsCommsEnabled) {
                DomainDirector.NetworkAccessManager.ToggleCommsEnabled();
                Log.LogDebug0("COMMS re-enabled...");
            }
        }

        private void DisableComms()
        {
            if (DomainDirector.NetworkAccessManager != null && DomainDirector.NetworkAccessManager.IsCommsEnabled) {
                DomainDirector.NetworkAccessManager.ToggleCommsEnabled();
                Log.LogDebug0("COMMS disabled...");
            }
        }
        
        /// <summary>
        /// Shows the pause balloon only while a modem is in use, regardless of the warned flags and
        /// the ShowNotification setting.
        /// </summary>
        private void HandleFireNotificationEvent(USBModemFireSystraytNotificationEvent theEvent)
        {
            if (DomainDirector.NetworkAccessManager.UsingModem) {
                if (theEvent.Roaming) {
                    NotificationProvider.NotificationForPausedWhileRoaming();
                } else {
                    NotificationProvider.NotificationForPausedOnMobileBroadband();
                }
            }
        }
        #endregion
    }
}
