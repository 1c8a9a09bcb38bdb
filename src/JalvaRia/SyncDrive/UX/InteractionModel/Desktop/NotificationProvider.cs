/*
 * Turns sync-engine and minifilter events into tray feedback. Activate subscribes the static
 * handlers once at startup and replaces the default throttle interval with the configured one.
 * Each handler either sets the tray status icon and tooltip on Program.SettingsFormInstance or
 * shows a balloon through ShowSystemTrayBalloon. Connection loss is kept in a static flag that
 * later root-status updates read, so the error icon stays until the engine reports the connection
 * restored. Storage-warning and new-file balloons show at most once per flag cycle and no sooner
 * than NotificationWarningPeriod after the previous one. Change processing clears those flags.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Domain.RESTModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;

namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    public static class NotificationProvider
    {
        /// <summary>
        /// Set by connection loss and cleared by restore; while it is set,
        /// NotificationForOnRootStatus shows ErrorIcon instead of the reported status.
        /// </summary>
        private static bool _connectionlost = false;
        /// <summary>
        /// Once-per-cycle flag for the capacity balloon; it is cleared when usage falls back to the
        /// threshold or when change processing starts.
        /// </summary>
        private static bool _warnedStorageLevel = false;
        /// <summary>
        /// Stays at default(DateTime), year 1, until the first warning, and the Year == 1 tests
        /// treat that as never shown.
        /// </summary>
        private static DateTime _lastStorageWarning;
        private static bool _notifiedOfNewFiles = false;
        private static DateTime _lastnotificationOfNewFiles;
        /// <summary>
        /// Set once the out-of-space balloon is shown; no handler here clears it.
        /// </summary>
        private static bool _notifiedOfOutOfSpace = false;
        private static DateTime _lastnotificationOfOutOfSpace;
        /// <summary>
        /// Value given to StatusIcon while the connection is lost, in place of any root status.
        /// </summary>
        private static int ErrorIcon = -1;
        private static bool _notifiedOfLocalStorageLimitReached = false;
        private static DateTime _lastnotificationOfLocalStorageLimitReached;
        /// <summary>
        /// Throttle in milliseconds; Activate overwrites this default with the configured interval.
        /// </summary>
        private static long NotificationWarningPeriod = 10 * 60 * 1000; // 10 minutes
        
        public static void NotificationForOnConnectionRestored()
        {
            _connectionlost = false;
            // While comms are disabled or paused, IDLE replaces the drive's root status,
            // the same substitution NotificationForOnRootStatus makes.
            long currentState = (DomainDirector.NetworkAccessManager.IsCommsEnabled && DomainDirector.NetworkAccessManager.IsNotPaused)
                ? DomainDirector.MappedDriveManager.RootStatus 
                : (long)SyncRootT.IDLE;
            Program.SettingsFormInstance.StatusIcon = currentState;
        }

        public static void NotificationForOnConnectionLost()
        {
            _connectionlost = true;
            Program.SettingsFormInstance.StatusIcon = ErrorIcon;
            Program.SettingsFormInstance.SystemTray.Text = System.Windows.Forms.Application.ProductName + StringTable.ConnectionError;
        }

        public static void NotificationForPausedOnMobileBroadband() 
        {
            if (Program.SettingsFormInstance != null) {
                Program.SettingsFormInstance.ShowSystemTrayBalloon(SettingsForm.balloonType.ePausedOnMobileBroadband);
            }
        }
        public static void NotificationForPausedWhileRoaming() 
        {
            if (Program.SettingsFormInstance != null) {
                Program.SettingsFormInstance.ShowSystemTrayBalloon(SettingsForm.balloonType.ePausedWhileRoaming);
            }
        }

        public static void NotificationForOnFileDownloaded() 
        {
            // Shown only if not yet shown this cycle and the interval has passed. With a 10-minute
            // period, a download at 10:05 after a balloon at 10:00 gives 300000 ms < 600000 ms, so
            // it is skipped.
            if (!_notifiedOfNewFiles)
            {
                DateTime now = DateTime.Now;
                if ((now - _lastnotificationOfNewFiles).TotalMilliseconds >= NotificationWarningPeriod || _lastnotificationOfNewFiles.Year == 1) {
                    _lastnotificationOfNewFiles = now;
                    Program.SettingsFormInstance.ShowSystemTrayBalloon(SettingsForm.balloonType.eBalloonNewFiles);
                    _lastnotificationOfNewFiles = now;
                    _notifiedOfNewFiles = true;
                }
            }
        }

        public static void NotificationForOutOfSpaceDetected(string filename)
        {
            // Same flag-and-interval gate as NotificationForOnFileDownloaded.
            if (!_notifiedOfOutOfSpace)
            {
                DateTime now = DateTime.Now;
                if ((now - _lastnotificationOfOutOfSpace).TotalMilliseconds >= NotificationWarningPeriod || _lastnotificationOfOutOfSpace.Year == 1)
                {
                    _lastnotificationOfOutOfSpace = now;
                    Program.SettingsFormInstance.ShowSystemTrayBalloon(SettingsForm.balloonType.eBalloonOutOfSpace);
                    _lastnotificationOfOutOfSpace = now;
                    _notifiedOfOutOfSpace = true;
                }
            }
        }

        private static void NotificationForLocalStorageNowAvailable(Usage usage, long usageReported) 
        {
            // Show balloon: Local storage is now available.
       		Program.SettingsFormInstance.ShowSystemTrayBalloon(SettingsForm.balloonType.eBallonLocalStorageNowAvailable);
     	}

        private static void NotificationForLocalStorageLimitReached(Usage usage, long usageReported) 
        {
            // Show balloon: Local Storage Limit Reached.
       		Program.SettingsFormInstance.ShowSystemTrayBalloon(SettingsForm.balloonType.eBallonLocalStorageLimitReached);
     	}
        
        /// <summary>
        /// Builds the too-large-folder text from the product name, the cloud free space and the
        /// folder size, each size formatted by FormatSizeAsBytes, and passes it as the balloon's
        /// message.
        /// </summary>
        public static void NotificationForBackupOfTooLargeFolderDisallowed(BackupOfTooLargeFolderDisallowedFeatureEvent featureEvent) 
        {
        	// An empty or missing registry language leaves the thread's UI culture as it is; an
        	// unknown culture name makes the CultureInfo constructor throw, and nothing here
        	// catches it.
        	string langToUse = InfrastructureDirector.PersistenceManager.Registry.LanguageToUse;
        	if (!String.IsNullOrEmpty(langToUse)) {
        		CultureInfo ci = new CultureInfo(langToUse);
				Thread.CurrentThread.CurrentUICulture = ci;
			}
        	
        	string msg = String.Format(StringTable.SelectedFolderIsTooLargeExtraText, 
        	                           ApplicationUtilities.AssemblyProduct, 
        	                           ApplicationUtilities.FormatSizeAsBytes((ulong)featureEvent.CloudFreeSpace),
        	                           ApplicationUtilities.FormatSizeAsBytes((ulong)featureEvent.DirectorySize));
       		Program.SettingsFormInstance.ShowSystemTrayBalloon(SettingsForm.balloonType.eBallonBackupOfTooLargeFolderDisallowed, msg);
        }

        /// <summary>
        /// Each change-processing pass rearms the capacity and new-file balloons; the time check
        /// still applies, so rearming alone does not show them again.
        /// </summary>
        public static void NotificationForOnChangeProcessingStarted()
        {
            _warnedStorageLevel = false;
            _notifiedOfNewFiles = false;
        }

        public static void NotificationForOnUsageChanged(Usage usage)
        {
            Log.LogDebug0("Entering NotificationForOnUsageChanged");
            try
            {
                float storagePercentage = DomainDirector.MappedDriveManager.StoragePercentage;
                Log.LogDebug2("Usage changed to: " + storagePercentage.ToString("0.00") + "%");
                
                // The comparison is strictly greater. With a level of 90, 90.00% does not warn and
                // clears the flag, while 90.50% warns if the flag is clear and the interval has
                // passed.
                if (storagePercentage > InfrastructureDirector.PersistenceManager.Configuration.GetUpgradeWarningLevelPercentage())
                {
                    // we are over the upgrade level.
                    if (_warnedStorageLevel == false)
                    {
                        // check to see if we are confident to show the warning.
                        DateTime now = DateTime.Now;
                        if ((now - _lastStorageWarning).TotalMilliseconds >= NotificationWarningPeriod || _lastStorageWarning.Year == 1)
                        {
                            // time to post a warning.
                            if (Program.SettingsFormInstance != null) 
                            {
                                Program.SettingsFormInstance.ShowSystemTrayBalloon(SettingsForm.balloonType.eBalloonWarningCapacity);
                            }
                            // Time and flag are recorded even when no settings form exists, so a
                            // warning skipped for that reason is not retried until the flag is
                            // cleared.
                            _lastStorageWarning = now;
                            _warnedStorageLevel = true;
                        }
                    }
                }
                else
                {
                    // put it back to get notified again later.
                    _warnedStorageLevel = false;
                }
            }
            catch (Exception e)
            {
                // Failures reading usage or configuration are logged and swallowed, so the event
                // source never sees them.
                Log.LogDebug0("NotificationForOnUsageChanged exception = " + e.ToString());
            }
        }

        public static void NotificationForOnRootStatus(long status)
        {
            Log.LogDebug2("Root status changed to " + ProviderManager.StatusToString(status));
            if (Program.SettingsFormInstance != null )
            {
                // Applies the same substitution of IDLE as on restore while comms are off or paused;
                // the lost-connection flag then overrides both.
                status = (DomainDirector.NetworkAccessManager.IsCommsEnabled && DomainDirector.NetworkAccessManager.IsNotPaused)
                    ? status 
                    : (long)SyncRootT.IDLE;
                Program.SettingsFormInstance.StatusIcon = _connectionlost ? ErrorIcon : status;
                // Rewrites the tooltip on every status update while disconnected, so it keeps
                // showing the connection error.
                if (_connectionlost)
                {
                    Program.SettingsFormInstance.SystemTray.Text = System.Windows.Forms.Application.ProductName + StringTable.ConnectionError;
                }
            }
        }

        public static void NotificationForApplicationUpdateAvailable()
        {
            // Set the culture for this thread to be the one appropriate for
            // the language that we want them to use.
        	string langToUse = InfrastructureDirector.PersistenceManager.Registry.LanguageToUse;
        	if (!String.IsNullOrEmpty(langToUse)) {
        		CultureInfo ci = new CultureInfo(langToUse);
				Thread.CurrentThread.CurrentUICulture = ci;
			}
        	
            // Passes an empty message string, after the same registry-language culture setup as
            // the folder warning.
            Program.SettingsFormInstance.ShowSystemTrayBalloon(SettingsForm.balloonType.eBalloonApplicationUpdateAvailable, "");
        }

        public static void Activate()
        {
            // Each call adds another subscription to every event, so calling Activate twice would
            // run each handler twice per event.
            DomainDirector.MappedDriveManager.OnRootStatus += NotificationForOnRootStatus;
            DomainDirector.SyncDriveEngine.OnChangeProcessingStarted += NotificationForOnChangeProcessingStarted;
            DomainDirector.SyncDriveEngine.OnFileDownloaded += NotificationForOnFileDownloaded;
            DomainDirector.SyncDriveEngine.OnUsageChanged += NotificationForOnUsageChanged;
            DomainDirector.SyncDriveEngine.OnConnectionLost += NotificationForOnConnectionLost;
            DomainDirector.SyncDriveEngine.OnConnectionRestored += NotificationForOnConnectionRestored;
            DomainDirector.SyncDriveEngine.OnOutOfSpaceDetected += NotificationForOutOfSpaceDetected;
            DomainDirector.MinifilterCommsManager.OnLocalStorageLimitReached += NotificationForLocalStorageLimitReached;
            DomainDirector.MinifilterCommsManager.OnLocalStorageNowAvailable += NotificationForLocalStorageNowAvailable;
            // Falls back to 1 minute when no configuration exists; a configured 5 gives 5 * 60 *
            // 1000 = 300000 ms.
            int popupWarningIntervalMinutes = (InfrastructureDirector.PersistenceManager.Configuration == null) ? 1 : InfrastructureDirector.PersistenceManager.Configuration.GetPopupWarningIntervalMinutes();
            NotificationWarningPeriod = popupWarningIntervalMinutes * 60 * 1000;
        }
    }
}
