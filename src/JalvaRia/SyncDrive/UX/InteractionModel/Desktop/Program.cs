/*
 * Starts the tray client and keeps its shared UI state. Main subscribes observers to Exec and
 * initialises Exec with up to three attempts, offering the proxy settings after each configuration
 * failure. It then runs a hidden ApplicationContext whose constructor calls InitializeUI to log
 * in, hide the settings form and set the tray icon. The static SettingsFormInstance and
 * LoginFormInstance are shared by every method and may be null until created, so most methods
 * check them first. The update callbacks share one progress dialog in _downloadProgress, and Exit
 * or the reauthentication handler end the message loop so Main can unsubscribe and shut Exec down.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using SyncDrive;

namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop 
{
    using Application = System.Windows.Forms.Application;
    // This is a class to implement creation of hidden context
    // for the application

    /// <summary>
    /// ApplicationContext (SyncDriveHiddenContext)
    /// </summary>
    /// <remarks>
    /// Creates a private message pump that replaces the standard one that executes application objects.
    /// Uses the current thread's message pump by default, unless some other value is entered using the overloads.
    /// </remarks>
    /// <example> Add a custom ApplicationContext to a Windows Form application
    /// <code>
	/// class SecondApplicationContext : ApplicationContext
	///	{
	///		public SecondApplicationContext()
	///		{
	///		}
	///	}
	///	</code>
    /// </example>
    internal class SyncDriveHiddenContext : ApplicationContext {
        /// <summary>
        /// Application.Run calls this constructor once, so the feature list is parsed and the UI
        /// initialised on the message-loop thread before any message is pumped. No MainForm is
        /// given, so no window is shown and the loop ends only when ExitThread or Exit is called.
        /// </summary>
        public SyncDriveHiddenContext()
        {
            // load the feature list from the resources
            InfrastructureDirector.PersistenceManager.Configuration.ParseNpValues(global::UX.InteractionModel.Desktop.Resource.FeaturList);

            Program.InitializeUI();
        }
    }

	/// <summary>
	/// Program class
	/// </summary>
    public static class Program
    {
        // DLL imports from user32.dll to allow for bringing an existing instance of the
        // application to the front and restoring it.
        private const int SW_SHOW = 5;

        /// <summary>
        /// SwitchToRunningInstance passes SW_SHOW to ShowWindow, and the returned value is ignored.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern int SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int IsIconic(IntPtr hWnd);

        /// <summary>
        /// Holds the one update download dialog. StartApplicationUpdateDownload sets it and
        /// DismissDownloadProgressDialog resets it to null, so null means no download dialog is
        /// open and the error handler does nothing.
        /// </summary>
        private static DownloadProgressForm _downloadProgress;

        /// <summary>
        /// The observers live in static fields for the whole process. The subscription handles
        /// below are what UnsubscribeFromExec disposes after the message loop ends.
        /// </summary>
        private static ApplicationUpdateObserver _ApplicationUpdateObserverInstance;
        private static SysTrayUSBModemObserver _sysTrayUsbModemObserverInstance;

        // Exec feature subscriptions
        private static System.IDisposable ApplicationUpdateSubscription;
        private static System.IDisposable USBModemSubscription;
        private static IDisposable NotificationSubscription;

        /// <summary>
        /// SettingsFormInstance property
        /// </summary>
        public static SettingsForm SettingsFormInstance { get; set; }

        /// <summary>
        /// LoginFormInstance property
        /// </summary>
        public static LoginForm LoginFormInstance { get; set; }

        /// <param name="hWnd"></param>
        static void SwitchToRunningInstance(IntPtr hWnd)
        {
            // A zero handle is skipped, so the Win32 calls only ever receive a non-zero window
            // handle.
            if (hWnd != IntPtr.Zero)
            {
                // The window is shown before it is brought to the foreground, so a hidden window
                // first becomes visible and then takes focus.
                ShowWindow(hWnd, SW_SHOW);

                SetForegroundWindow(hWnd);
            }
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        /// <param name="Args"></param>
        [STAThread]
        static void Main(string[] Args)
		{
			// An ExecException escaping setup or the message loop reaches the first handler below
			// and is shown as a mapped message. Any other exception is shown with its text and
			// passed to the crash report manager.
			try
            {
                // Subscribing first means the observers are already registered while Initialize,
                // PostConfigurationInitialization and the UI startup run.
                SubscribeToExec();

                // Exec.Initialize sets this on the first attempt and every retry receives it
                // unchanged. When it is true, Main returns after initialisation without starting
                // the UI.
                Boolean alreadyRunning = false;

				// Visual styles and text rendering must be set before the first window is created.
				// Inside the retry loop below, a window can already appear as a message box or the
				// settings dialog.
				Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // We require a connection to the server to do anything - we can't even show up
                // in the systray until we get online and that may not be for a while - put us
                // into the logon process which blocks until we are online or throw and exception if
                // it timesout or something

                for (int retries = 0; retries < 3; )
                {
                        // retries only advances in the configuration-error branch. The loop ends
                        // when an attempt succeeds (break), the user leaves the proxy dialog
                        // without OK (return), or a third configuration failure throws
                        // ERROR_NO_NETWORK. Example: attempt 0 fails and retries becomes 1; a
                        // second failure makes it 2; a third makes it 3 and throws.
                        try
                        {
                            // Only the first attempt runs the full Exec.Initialize with the log
                            // path, product name and version. Later attempts rerun only
                            // PostConfigurationInitialization.
                            if (retries == 0)
                            {
                                alreadyRunning = Exec.Initialize(Args, new JalvaRia.SyncDrive.Infrastructure.SubstrateModel.Logging.DefaultLogging(PathManager.GetLogPath()), Application.ProductName, Application.ProductVersion);
                            }
                            else
                            {
                                // alreadyRunning is still false here if Exec.Initialize
                                // threw on the first attempt.
                                Exec.PostConfigurationInitialization(Args, alreadyRunning);
                            }
                            break;
                        }
                    
                    // The exception thrown if Exec.Initialize() failed...
                        catch (ExecException Ex)
                        {
                            // Only configuration errors are retried. Any other ExecException id is
                            // rethrown to the outer handler, which maps it to a message.
                            if (Ex.Id == (int)ExecException.ExecExceptionId.ERROR_CONFIGURATION)
                            {
                                retries++;

                                // Still no response after 3 retries: throw an ExecException.
                                if (retries >= 3)
                                {
                                    // retries is 3 at this point, so the log reads "No connection
                                    // after 3 attempts". The caught exception is logged and
                                    // replaced by ERROR_NO_NETWORK, which the outer handler shows
                                    // as the no-network text.
                                    Log.LogError("No connection after " + retries + " attempts: exiting.", Ex);
                                    throw new ExecException(ExecException.ExecExceptionId.ERROR_NO_NETWORK);
                                }

                                // Otherwise log the warning, inform the user and keep on trying.
                                Log.LogError(Ex);

                                ConvertErrorIdToString(Ex.Id);
                            MessageBox.Show( StringTable.ConnectionProblem, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error );

                            // Open the settings dialog to change the proxy settings
                            // Only save this settings if no wrong credentials and
                            // retry if user has entered wrong cretentials
                            if (ChangeProxySettings() != DialogResult.OK)
                                {
                                    // If the user closes the proxy dialog with anything but OK,
                                    // Main returns at once and the tray UI is never started.
                                    return;
                                }
                            }
                            else
                            {
                                // Non-configuration errors leave the loop at once and reach the
                                // outer ExecException handler.
                                throw Ex;
                            }
                        } // catch ExecException
                } // for retries


                // If another instance is already running, Main stops once Exec is initialised; no UI runs.
                if (alreadyRunning)
                {
                    return;
                }

                // We need to make sure all the features completed loading and setup before we continue
                // If we are still loading and we are installing then we want to stop and tell the
                // user to re-boot which will restart the application which will then finish loading
                // what ever still has to be done
                if (Exec.HasInstallationCompleted() == false)
                {
                    // While installation is incomplete, the user is told to reboot and Main
                    // returns, so the tray UI never starts on a partial setup.
                    MessageBox.Show(StringTable.RebootToComplete,
                                    Application.ProductName,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Information);
                    return;
                }

                Log.LogDebug0("Initialization complete - starting UI");

                // hide the main window and avoid setting focus on it
                Application.Run(new SyncDriveHiddenContext());
                
                // Reached only after the message loop ends through ExitThread or Exit. The
                // subscriptions are disposed before Exec.Shutdown is called.
                UnsubscribeFromExec();
                Log.LogDebug0("Application.Run() complete");
                Exec.Shutdown();
			}
			catch (ExecException Ex)
			{
				Log.LogError(Ex);
                // Ids other than the three known ones fall back to the unexpected-error text.
                string message = ConvertErrorIdToString(Ex.Id);
                MessageBox.Show(message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error );
			}
			catch (Exception Ex)
			{
				// Non-Exec exceptions show ErrorDetected followed by the exception text, and only
				// this branch creates a crash report.
				Log.LogError( Ex );
                MessageBox.Show(StringTable.ErrorDetected + Ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error );
                 
                // inform crash report provider about this unhandled exception
                ApplicationDirector.CrashReportManager.CreateCrashReport(Ex);
            }
            finally
            {
                // On every way out of Main, after an error message too, the UI goes before the process ends
                DisposeUI();
            }
        }

        /// <summary>
        /// This function is called from the UI when a drive is removed from a PC. It has to go through
        /// all the objects to release their data handles as these need to be set to null before the
        /// data can be moved.
        /// </summary>
        public static void Exit()
        {
            // Failures while closing forms or flagging the watched folders are swallowed, so
            // ExitThread and Exit below always run.
            try
            {
                // For Soft Sync - notify that we no longer wish to control the 
                // [mapped] SyncRoot
                Log.LogDebug0("Entering toolStripMenuExit_Click");

                if (SettingsFormInstance != null)
                {
                    SettingsFormInstance.Close();
                }
                if (LoginFormInstance != null)
                {
                    LoginFormInstance.Close();
                    // The login outcome is set to LoginExit once the form is closed. Without a
                    // login form, only the settings form is closed.
                    LoginFormInstance.LoginResult = LoginStates.LoginExit;
                }

                // Before we close and potentially lose access to our drive, set the
                // WatchedFolderCollection to exiting so we don't attempt to lock files
                if (DomainDirector.ProviderManager != null)
                {
                    // The flag is set only when DomainDirector.ProviderManager exists, and any
                    // exception here is swallowed while exit still proceeds.
                    DomainDirector.WatchedFoldersCollection.IsExiting = true;
                }

            }
            catch (System.Exception)
            {
            }

            // ExitThread ends the calling thread's message loop, which lets Application.Run in
            // Main return. Exit then closes any remaining forms and loops.
            Application.ExitThread();
            Application.Exit();
        }

        /// <summary>
        /// Shows the settings dialog restricted to the proxy settings tab
        /// and returns the result of the dialog
        /// </summary>
        private static DialogResult ChangeProxySettings()
        {

            // Display the settings dialog and do not allow the user to go
            // to any other tabs apart from the proxy settings tab
            // he is on now
            if (SettingsFormInstance == null)
            {
                // The form is created on demand because Main's retry loop can get here before
                // InitializeUI runs. InitializeUI later reuses this same instance.
                SettingsFormInstance = new SettingsForm();
            }

            // Every tab except the proxy tab is disabled while the dialog is open, so during
            // connection retries the user can only change proxy settings. All tabs are enabled
            // again after the dialog closes.
            foreach (TabPage tempTabPage in SettingsFormInstance.mainTabControl.TabPages)
            {
                if (tempTabPage != SettingsFormInstance.proxySettingsTabPage)
                    tempTabPage.Enabled = false;
            }
            SettingsFormInstance.mainTabControl.SelectTab(SettingsFormInstance.proxySettingsTabPage);
            // WarnRestart is off only while the modal dialog is open. It is then set back to true,
            // the value InitializeUI gives a new form.
            SettingsFormInstance.WarnRestart = false;
            // ShowDialog blocks Main until the user closes the form.
            SettingsFormInstance.ShowDialog();
            SettingsFormInstance.WarnRestart = true;
            foreach (TabPage tempTabPage in SettingsFormInstance.mainTabControl.TabPages)
            {
                tempTabPage.Enabled = true;
            }

            // The form's own Result, not the ShowDialog return value, decides whether Main retries
            // (OK) or quits.
            return SettingsFormInstance.Result;
        }

        /// <summary>
        /// This function is called when
        /// an authentication issue is
        /// detected in the low level code
        /// and we needs to cancel the
        /// program at the UI level
        /// </summary>
        private static void AuthManager_OnUserCancelledReauthentication()
        {
            // Hide the UI and exit the program
            try
            {
                // For Soft Sync - notify that we no longer wish to control the 
                // [mapped] SyncRoot
                Log.LogDebug0("Entering toolStripMenuExit_Click");

                // Runs the same shutdown steps as Exit, except that the login form is closed
                // before the settings form.
                if (LoginFormInstance != null)
                {
                    LoginFormInstance.Close();
                    LoginFormInstance.LoginResult = LoginStates.LoginExit;
                }
                SettingsFormInstance.Close();

                // Before we close and potentially lose access to our drive, set the
                // WatchedFolderCollection to exiting so we don't attempt to lock files
                if (DomainDirector.ProviderManager != null)
                {
                    DomainDirector.WatchedFoldersCollection.IsExiting = true;
                }

            }
            catch (System.Exception)
            {
                // exceptions are being thrown when we quit before we have reached a
                // point where we entered login process?
            }

            // As in Exit, the message loop ends whether or not closing the forms threw.
            Application.ExitThread();
            Application.Exit();
        }

        /// <summary>
        /// Convert the ErrorId from an ExecException to the correct string to display 
        /// </summary>
        /// <param name="id">The ErrorId to convert</param>
        /// <returns>The error message string to display</returns>
        private static String ConvertErrorIdToString(int id)
        {
            // Ids are compared as ints because ExecException.Id is an int. For example,
            // ERROR_CONFIGURATION maps to ErrorLoadingConfiguration and any unlisted id maps to
            // UnexpectedError.
            switch (id)
            {
                case (int)ExecException.ExecExceptionId.ERROR_NO_NETWORK:
                    return StringTable.NoNetworkAvailable;

                case (int)ExecException.ExecExceptionId.ERROR_CONFIGURATION:
                    return StringTable.ErrorLoadingConfiguration;

                case (int)ExecException.ExecExceptionId.INSTALLATION_IN_PROGRESS:
                    return StringTable.RebootToComplete;

                default:
                    return StringTable.UnexpectedError;
            }
        }

        /// <summary>
        /// Subscribe to Exec notifications
        /// </summary>
        private static void SubscribeToExec()
        {
            // Each subscription's disposable is kept so UnsubscribeFromExec can end it after the
            // message loop. The NotificationObserver has no field of its own and is reachable only
            // through its subscription.
            _ApplicationUpdateObserverInstance = new ApplicationUpdateObserver();
            if (_ApplicationUpdateObserverInstance != null)
            {
                ApplicationUpdateSubscription = Exec.Subscribe(_ApplicationUpdateObserverInstance);
            }

            _sysTrayUsbModemObserverInstance = new SysTrayUSBModemObserver();
            if (_sysTrayUsbModemObserverInstance != null)
            {
                USBModemSubscription = Exec.Subscribe(_sysTrayUsbModemObserverInstance);
            }

            // Create and subscribe a NotificationObserver for the notifications raised by Exec
            NotificationSubscription = Exec.Subscribe(new NotificationObserver());
        }

        /// <summary>
        /// Disposes whichever of the three subscriptions exist and skips null handles. Only Main
        /// calls this, after Application.Run returns.
        /// </summary>
        private static void UnsubscribeFromExec()
        {
            if (ApplicationUpdateSubscription != null)
            {
                ApplicationUpdateSubscription.Dispose();
            }
            if (USBModemSubscription != null)
            {
                USBModemSubscription.Dispose();
            }
            if (NotificationSubscription != null)
            {
                NotificationSubscription.Dispose();
            }
        }

        /// <summary>
        /// Disposes the tray icon and the settings form, if the form exists. Main's finally and a
        /// cancelled login in InitializeUI call this before the process ends.
        /// </summary>
        private static void DisposeUI()
        {
            if (SettingsFormInstance != null)
            {
                // Mono's NotifyIcon does not join the designer's container: disposed alone, it leaves the tray before the UI goes
                SettingsFormInstance.SystemTray.Dispose();
                SettingsFormInstance.Dispose();
            }
        }

        /// <summary>
        /// Enable the Application Update menu item if an update is available
        /// </summary>
        public static void EnableApplicationUpdateMenuItem()
        {
            // Enable the app update menu item if we had already downloaded the
            // update and did not install it neither because this is only done if 
            // the user presses cancel on the installation
            string currentVersion = ApplicationUtilities.AssemblyVersion;
            string updateVersion  = ApplicationDirector.AppUpdateManager.UpdateVersion;
            string downloadedAppMsiVersion = InfrastructureDirector.PersistenceManager.Registry.UpdateVersion;

            // The item is toggled only when an update version is known, differs from the running
            // assembly version, and equals the version OnApplicationUpdateDownloaded stored in the
            // registry. Versions are compared as exact strings. Example: running "2.0" with update
            // "2.1" and registry "2.1" toggles it, while registry null or "2.1.0" leaves it
            // unchanged.
            if (updateVersion != null && currentVersion != updateVersion
                && downloadedAppMsiVersion != null && updateVersion == downloadedAppMsiVersion)
            {
                // The form is used without a null check, so SettingsFormInstance must already
                // exist. InitializeUI creates it before calling this method.
                SettingsFormInstance.ToggleApplicationUpdateMenuItem();
            }
        }

        /// <summary>
        /// This function is called when the user has logged in  
        /// </summary>
        public static void InitializeUI()
        {
            // Reuses the form that ChangeProxySettings created if Main's retry loop made one. Only
            // a newly created form gets WarnRestart set here.
            if (SettingsFormInstance == null)
            {
                SettingsFormInstance = new SettingsForm();
                SettingsFormInstance.WarnRestart = true;
            }

            Exec.LockEventStream();

            // dismiss our main window - just like MSN Messenger window, this will stay hidden until
            // user double clicks on systray icon
            //
            // Form.Load event is called when the form is being shown for the first time
            // so we need to make sure it's hidden
            SettingsFormInstance.Visible = false;

            // Without this line, the field's initial true would make an ApplicationVisible(true)
            // call, arriving before any ApplicationVisible(false), show the settings window.
            _oldUIVisibleState = false;

            // From this point forwards we are able to popup toast notifications to users.
            NotificationProvider.Activate();

            // This new object needs to be created before the ProviderManager is initiated so that
            // it's CallBackRealm delegate is set before we log in for the first time.
            ICredentialsProvider provider = new UICredentialsProvider();
            ApplicationDirector.AuthManager.OnUserCancelledReauthentication += AuthManager_OnUserCancelledReauthentication;

            // Login/Autologin
            if (!Exec.Activate(provider))
            {
                // When Activate returns false the process ends here, because Environment.Exit(0)
                // does not return to Main. Main's finally is skipped, so the UI goes here first.
                DisposeUI();
                Application.Exit();
                System.Environment.Exit(0);
            }

            // The update manager runs its initial update and starts periodic checks only when
            // UpdateAppFromSncConfig returns true.
            if (InfrastructureDirector.PersistenceManager.Configuration.UpdateAppFromSncConfig())
            {
                ApplicationDirector.AppUpdateManager.PerformInitialUpdate();
                ApplicationDirector.AppUpdateManager.StartPeriodicUpdateChecks();
            }

            // Enable the app update menu item if we had already downloaded the
            // update and did not install it neither because this is only done if 
            // the user presses cancel on the installation
            EnableApplicationUpdateMenuItem();

            SettingsFormInstance.Visible = false;

            //update system tray icon status
            long status = DomainDirector.NetworkAccessManager.IsCommsEnabled &&
                            DomainDirector.NetworkAccessManager.IsNotPaused  ? DomainDirector.MappedDriveManager.RootStatus : (long)SyncRootT.IDLE;

            // The root status of the mapped drive is shown only while comms are enabled and
            // syncing is not paused; otherwise the icon shows IDLE. Example: paused gives IDLE
            // even while the root is syncing.
            SettingsFormInstance.StatusIcon = status;
            // Show the balloon tip we have loggedIn
            SettingsFormInstance.ShowSystemTrayBalloon(SettingsForm.balloonType.eBalloonLoggedIn);

            // When ProviderManager exists, the same expression is read again after the balloon, so
            // the icon takes the current values.
            if (DomainDirector.ProviderManager != null)
            {
                SettingsFormInstance.StatusIcon =  DomainDirector.NetworkAccessManager.IsCommsEnabled &&
                            DomainDirector.NetworkAccessManager.IsNotPaused  ? DomainDirector.MappedDriveManager.RootStatus : (long)SyncRootT.IDLE;
            }      
            
            // Have the USBModemManager check if we would like to display the modem found 
            // notification to the user.
            ApplicationDirector.USBModemManager.ShowUSBModemNotificationIfNeeded();
        }
        
        #region Application Update
        /// <summary>
        /// Bring up the Update Download progress bar
        /// </summary>
        /// <param name="updateVersion"></param>
        public static void StartApplicationUpdateDownload(string updateVersion)
        {
            // The dialog is stored in the static field so the download callbacks and the cancel
            // handler can find and dismiss it.
            _downloadProgress = new DownloadProgressForm();

            if (_downloadProgress != null)
            {
                // UpdateDownloadDescription gets the product name and the update version as format
                // arguments 0 and 1.
                string msg = String.Format(StringTable.UpdateDownloadDescription, Application.ProductName, updateVersion);

                _downloadProgress.SetDescription(msg);

                // subscribe to download cancel events.
                _downloadProgress.OnDownloadCancelled += OnApplicationUpdateDownloadCancelled;

                // Hides the tray icon and the forms for the whole download. The error, cancel and
                // mandatory-interruption paths all call ApplicationVisible(true) again, while a
                // successful download exits instead.
                ApplicationVisible(false);

                // tell the app update manager to download the app update in the background.
                ApplicationDirector.AppUpdateManager.DownloadApplicationUpdate(_downloadProgress.UpdateDownloadProgress);

                // A download callback may already have dismissed the dialog and set the field to
                // null before this line, which this check guards. ShowDialog then blocks the
                // caller until the dialog closes.
                if (_downloadProgress != null)
                {
                    _downloadProgress.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Dismiss the UpdateDownload progress bar
        /// </summary>
        private static void DismissDownloadProgressDialog()
        {
            // A null field means nothing is open, so a second call does nothing.
            if (_downloadProgress != null)
            {
                // un-register the event handler
                _downloadProgress.OnDownloadCancelled -= OnApplicationUpdateDownloadCancelled;

                // Download callbacks can arrive on another thread, so Close is marshalled onto the
                // dialog's thread. Invoke waits for Close to finish, so the field is cleared only
                // after the dialog has closed.
                if (_downloadProgress.InvokeRequired)
                {
                    _downloadProgress.Invoke(new MethodInvoker(delegate
                    {
                        _downloadProgress.Close();
                    }));
                }
                else
                {
                _downloadProgress.Close();
                }
                _downloadProgress = null;
            }
        }

        /// <summary>
        /// this funtion is called when there are some problem in downloading the application
        /// </summary>
        public static void OnApplicationUpdateDownloadError(string version,Exception theException)
        {
            // Does nothing unless a download dialog is open, so an error after cancel or dismissal
            // shows no message.
            if (_downloadProgress != null)
            {
                DismissDownloadProgressDialog();

                // start periodic update background task to retry the download in the background
                ApplicationDirector.AppUpdateManager.UpdateInterrupted = true;
                string sMessage = null;

                // check whether this in mandatory update ,
                // if the case notify the user regarding the same either in case of any
                // download error
                switch (ApplicationDirector.AppUpdateManager.Type)
                {
                    // Mandatory failures also pause syncing and update the pause menu item, while
                    // voluntary failures only choose the message text.
                    case UpdateType.Mandatory:
                        sMessage = StringTable.MandatoryUpdateError;
                        //For Mandatory Updates we have to suspend syncing
                        DomainDirector.NetworkAccessManager.TogglePause();
                        // Update the application sync menu item if needed
                        if (SettingsFormInstance != null)
                        {
                            SettingsFormInstance.TogglePauseSyncingMenuItem(false);
                        }
                        break;
                    case UpdateType.Voluntary:
                        sMessage = StringTable.VoluntaryUpdateError;
                        break;
                }

                // The title and message templates are both filled with the assembly product name
                // as argument 0.
                string[] msgTitleParams = { ApplicationUtilities.AssemblyProduct };
                string messageTitle = string.Format(StringTable.UpdateMessageTitle, msgTitleParams);
                string[] msgParams = { ApplicationUtilities.AssemblyProduct };
                string realMessage = String.Format(sMessage, msgParams);
                MessageBox.Show(realMessage,
                                messageTitle,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);

                // After closing the message, set again the Application Update menu item to allow users to try again
                // if they wish
                if (SettingsFormInstance != null)
                {
                    SettingsFormInstance.ToggleApplicationUpdateMenuItem();
                }

                // This method will kill the download service
                // and set the AppUpdateManager service to periodic login in update mode.
                ApplicationDirector.AppUpdateManager.StartPeriodicUpdateChecks();
                // Reverses the ApplicationVisible(false) from StartApplicationUpdateDownload,
                // after periodic checks have been restarted.
                ApplicationVisible(true);
            }
        }

        /// <summary>
        /// This funtioon report is called when this is any mandatory update that has been canceeled for some reason
        /// </summary>
        /// <param name="formatText"></param>
        public static void OnMandatoryUpdateInterrupted(string formatText)
        {
            //enable UI
            DismissDownloadProgressDialog();
            // start periodic update background task to retry the download in the background
            ApplicationDirector.AppUpdateManager.UpdateInterrupted = true;

            //Suspend syncing operations as we are in the middle of a mandatory update
            DomainDirector.NetworkAccessManager.TogglePause();
            // Update the application sync menu item if needed
            if (SettingsFormInstance != null)
            {
                SettingsFormInstance.TogglePauseSyncingMenuItem(false);
            }
            // formatText is the caller's template and is filled with the product name as argument
            // 0. The cancel handler passes WarningCancelledMandatoryUpdate.
            string[] msgTitleParams = { ApplicationUtilities.AssemblyProduct };
            string messageTitle = string.Format(StringTable.UpdateMessageTitle, msgTitleParams);
            string[] msgParams = { ApplicationUtilities.AssemblyProduct };
            string realMessage = String.Format(formatText, msgParams);
            MessageBox.Show(realMessage,
                            messageTitle,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
            // After closing the message, set again the Application Update menu item to allow users to try again
            // if they wish
            if (SettingsFormInstance != null)
            {
                SettingsFormInstance.ToggleApplicationUpdateMenuItem();
            }

            // Unlike the download-error handler, this path does not check _downloadProgress, so it
            // runs even when no dialog was open.
            ApplicationDirector.AppUpdateManager.StartPeriodicUpdateChecks();
            ApplicationVisible(true);
        }

        /// <summary>
        /// This method rvokes an event cancelling an application update before it's finished
        /// </summary>
        public static void OnApplicationUpdateDownloadCancelled()
        {
            // Log the cancelling of the update
            Log.LogDebug0("OnAppUpdateDownloadCancelled");

            // Cancel the application update in the AppUpdateManager
            ApplicationDirector.AppUpdateManager.CancelAppUpdate();

            // Implement behavior depending on update type
            switch (ApplicationDirector.AppUpdateManager.Type)
            {
                // A cancelled voluntary update dismisses the dialog, tells the user the menu item
                // can start it again and resumes periodic checks, while syncing keeps running.
                case UpdateType.Voluntary:
                    // Dismiss the download progress dialog
                    DismissDownloadProgressDialog();

                    // Save state not update versions
                    ApplicationDirector.AppUpdateManager.UpdateInterrupted = true;
                    string[] msgTitleParams = { ApplicationUtilities.AssemblyProduct };
                    string messageTitle = string.Format(StringTable.UpdateMessageTitle, msgTitleParams);
                    MessageBox.Show(StringTable.InformUserUpdateMenuItem,
                                    messageTitle,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Information);

                    if (SettingsFormInstance != null)
                    {
                        SettingsFormInstance.ToggleApplicationUpdateMenuItem();
                    }

                    // This method will kill the download service
                    // and set the AppUpdateManager service to periodic login in update mode.
                    ApplicationDirector.AppUpdateManager.StartPeriodicUpdateChecks();
                    ApplicationVisible(true);

                    break;
                // A cancelled mandatory update goes through OnMandatoryUpdateInterrupted, which
                // also pauses syncing.
                case UpdateType.Mandatory:
                    OnMandatoryUpdateInterrupted(StringTable.WarningCancelledMandatoryUpdate);
                    break;
            }
        }

        /// <summary>
        /// This method is called on a succesfull download of a new application version.
        /// </summary>
        /// <param name="installer"></param>
        /// <param name="version"></param>
        public static void OnApplicationUpdateDownloaded(string installer, string version)
        {
            // Execute the application update installer, this action will be just before properly exiting
            try
            {
                // Process.Start returns once the installer is launched, so the installer runs
                // alongside this process's shutdown.
                System.Diagnostics.Process.Start(installer);

                // We set the update version as the install version, to ensure we don't
                // try to install the same version twice.
                InfrastructureDirector.PersistenceManager.Registry.UpdateVersion = version;
            }
            catch (Exception ex)
            {
                // If the installer cannot start, the throw skips the registry write, so no version
                // is recorded. The dialog is still dismissed and the program still exits.
                Log.LogError("Cannot start installer", ex);
            }

            // Dismiss the download progress dialog
            DismissDownloadProgressDialog();

            // Exit closes the forms and ends the message loop, so Main goes on to unsubscribe and
            // shut Exec down.
            Exit();
        }

        #endregion

        /// <summary>
        /// Manages the UI text visibility
        /// </summary>
        /// <param name="state"></param>
        static bool _oldUIVisibleState = true;
        /// <summary>
        /// Hiding saves whether the settings form was visible, and showing restores that saved
        /// state instead of forcing the form visible. Example: if the form is open,
        /// ApplicationVisible(false) saves true and hides it, then ApplicationVisible(true) reopens
        /// it; had it been closed, it stays hidden. The login form is simply set to state.
        /// </summary>
        public static void ApplicationVisible(bool state)
        {
            if (SettingsFormInstance != null)
            {
                SettingsFormInstance.SystemTray.Visible = state;

                // Backup user's choice so that we do not automatically re-show the
                // text user has hidden himself
                if (!state)
                {
                    // Saved only when hiding. A second hide in a row saves false, because the form
                    // is already hidden by then.
                    _oldUIVisibleState = SettingsFormInstance.Visible;
                }
                // Off the UI thread, as download callbacks may be, visibility is changed through
                // Invoke on the form's thread.
                if (SettingsFormInstance.InvokeRequired)
                {
                    SettingsFormInstance.Invoke(new MethodInvoker(delegate
                    {
                        SettingsFormInstance.Visible = ((state == true) ? _oldUIVisibleState : false);
                    }));
                }
                else
                {
                    SettingsFormInstance.Visible = ((state == true) ? _oldUIVisibleState : false);
                }
            }

            if (LoginFormInstance != null)
            {
                if (LoginFormInstance.InvokeRequired)
                {
                    LoginFormInstance.Invoke(new MethodInvoker(delegate
                    {
                        LoginFormInstance.Visible = state;
                    }));
                }
                else
                LoginFormInstance.Visible = state;
            }
        }
    
    }
}
