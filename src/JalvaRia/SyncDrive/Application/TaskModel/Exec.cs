/*
 * Starts, runs and stops the sync application through static state shared by the whole process.
 * Initialize checks for a pending install and then looks for another running instance. On a first
 * start it sets up logging, the registry, the command line and the layer directors before checking
 * the network. A second instance skips that setup and only passes its arguments to the
 * drag-and-drop handling, or shows the drive when it has none. Activate logs the user in and
 * brings up the Vault connection, database, mapped drive, usage, repositories, watched folders and
 * sync engine in a fixed order. Shutdown calls DeActivate, disposes the directors and stores
 * credentials, while the logout, reauthentication and usage handlers stop, restart or refresh the
 * engine and profile.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Domain.RESTModel;
using JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using RegistryConfig = JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;
using JalvaRia.Common;
using System.IO;
using System.Reflection;
using System.Linq;

namespace JalvaRia.SyncDrive.Application.TaskModel
{
    /// <summary>
    /// Every member apart from LayerDirectors is static, so the instance returned by Current only
    /// carries the list of layer directors.
    /// </summary>
    public class Exec
    {
        #region Statics
        static bool                 _allowComms = true;
        /// <summary>
        /// Static field initializers run before the static constructor body, so Current is already
        /// non-null when the constructor assigns its LayerDirectors.
        /// </summary>
        static Exec                 _current = new Exec();
        static bool                 _useTestAuth = false;
        static string               _productName;
        /// <summary>
        /// The subject is passed to each director as both arguments of Initialize and also backs
        /// Subscribe, so directors and outside observers share one event stream; _eventLogger joins
        /// it during Initialize.
        /// </summary>
        static MySubject            _mySubject = new MySubject();
        static EventLogger          _eventLogger = new EventLogger();

        static bool _isExiting;
        static RepositoryCollection _repositories;

        static ApplicationDirector _applicationDirector;
        static DomainDirector _domainDirector;
        static InfrastructureDirector _infrastructureDirector;
        #endregion

        #region Constructors & Destructors
        static Exec()
        {
            IsExiting = false;
            
            // Initialize and Shutdown both walk this list front to back, so the domain layer is
            // disposed first as well, not in reverse order.
            Current.LayerDirectors = new List<ILayerDirector>() {
                DomainDirector.GetCurrent()                             //DomainLayer comes first...
              , InfrastructureDirector.GetCurrent()
              , ApplicationDirector.GetCurrent()                        //ApplicationLayer comes last.
            };
        }
		#endregion

		#region Public Properties
        public static bool IsExiting { get { return _isExiting; } set { _isExiting = value; } }
        
        public static RepositoryCollection Repositories
        {
            get { return _repositories; }
            set { _repositories = value; }
        }
        
        public static Exec Current
        {
            get { return Exec._current; }
        }

        public static bool AllowComms
        {
            get { return Exec._allowComms; }
        }

        public static ApplicationDirector ApplicationDirector { get { return _applicationDirector; } set { _applicationDirector = value; } }
        public static DomainDirector DomainDirector { get { return _domainDirector; } private set { _domainDirector = value; } }
        public static InfrastructureDirector InfrastructureDirector { get { return _infrastructureDirector; } private set { _infrastructureDirector = value; } }
        public List<ILayerDirector> LayerDirectors { get; private set;}
        #endregion

		#region Public Methods
        /// <summary>
        /// Any exception from the running-process check counts as already running, so Initialize
        /// then skips full setup and takes only the second-instance path.
        /// </summary>
        private static bool CheckIfAlreadyRunning()
        {
            bool alreadyRunning = false;

            try
            {
                if (InfrastructureDirector.ThreadingManager.ProcessAlreadyRunning()) 
                    alreadyRunning = true;
            }
            catch (System.Exception e)
            {
                Log.LogDebug0("Exception showing v_Drive" + e.Message);
                Log.LogDebug0("Assume the worst, return true");
                alreadyRunning = true;
            }

            return alreadyRunning;
        }

        /// <summary>
        /// Sets the subject's Initialized flag; Shutdown later sets its Deactivated flag.
        /// </summary>
        public static void LockEventStream()
        {
            _mySubject.Initialized = true;
        }

        /// <summary>
        /// Returns true when another instance was detected, in which case only
        /// PostConfigurationInitialization runs. Throws ExecException when a pending install needs
        /// a reboot or no network is available. Throws ArgumentNullException for null logging, or,
        /// on a first start only, for an empty product name.
        /// </summary>
        public static bool Initialize(string[] Args,
                                      ILogging logging,
                                      string productName,
                                      string version)
        {
            if (logging == null)
                throw new ArgumentNullException("No Logging");

            // Logging is attached first so the install check and CheckIfAlreadyRunning can already
            // write to the log.
            Log.Logging = logging;

            if (!HasInstallationCompleted())
            {
                throw new ExecException(ExecException.RebootToComplete);
            }

            // The root key is set before LoggingAndRegistryInitialize creates the registry
            // provider below.
            RegistryConfig.RegistryProvider.SyncDriveRootKey = PathManager.GetRegistryPath();
            
            bool alreadyRunning = CheckIfAlreadyRunning();
            
            if (!alreadyRunning)
            {
				if (String.IsNullOrEmpty(productName))
					throw new ArgumentNullException("Empty ProductName");
				
				_productName = productName;


                InfrastructureDirector.ThreadingManager.SetThreadName("Main Thread");
                
                RegistryConfig.RegistryProvider rh = null;
                // rh comes back holding the newly created provider, which is then reused to list
                // the shell overlays.
                LoggingAndRegistryInitialize(ref rh);
                Log.LogInformation(">>>>>>>>>>>> " + productName + " starting, version: " + version);
                Log.LogDebug2("Registry root key is: " + RegistryConfig.RegistryProvider.SyncDriveRootKey);
                LogListOfRegisteredShellExtensions(rh);
                
                _mySubject.Subscribe(_eventLogger);
                
                // Parsed before the layers initialise: ApplicationUpdateManager.Initialize reads /opco
                ApplicationDirector.CommandLineManager.ParseCommandLine(Args);

                // Bootstrap the Layer Managers
#pragma warning disable 612
                Current.LayerDirectors.ForEach(u => u.Initialize(_mySubject, _mySubject));
#pragma warning restore 612

                Log.LogInformation("Development mode is " + (ApplicationDirector.CommandLineManager.DevelopmentMode?"On":"Off"));

                InfrastructureDirector.DiskManager.CreateVDrive(ApplicationDirector.PathManager.GetDrivePath());
                InfrastructureDirector.PersistenceManager.RetrieveCredentials();

                // The culture is set only after RetrieveCredentials, using the registry's
                // LanguageToUse value.
                InfrastructureDirector.ThreadingManager.SetCulture(InfrastructureDirector.PersistenceManager.Registry.LanguageToUse);

                if (!DomainDirector.NetworkAccessManager.IsConnected)
                {
                    Log.LogDebug0("No network connections available...");
                    throw new ExecException(ExecException.ErrorNoNetworkConnection);
                }
            }

             PostConfigurationInitialization(Args, alreadyRunning);

             return alreadyRunning;
        }

        /// <summary>
        /// On a first start it also fetches configuration and activates the USB modem manager. For
        /// example, a second start with no arguments passes an empty Args to DragAndDropFiles and
        /// then shows the drive, while a second start with file arguments does not show it. It
        /// always returns true.
        /// </summary>
        public static bool PostConfigurationInitialization(string[] Args, 
                                                           bool alreadyRunning)
        {

            if (!alreadyRunning)
            {
                ApplicationDirector.AppUpdateManager.RetrieveConfiguration();
                ApplicationDirector.USBModemManager.Activate();
            }

            ApplicationUtilities.DragAndDropFiles(Args);

            if ((Args.Length == 0) && alreadyRunning)
            {
                Log.LogDebug0("Exec Showing VDrive");
                ApplicationUtilities.ShowVDrive();
            }

            return true;
        }

        private static void LogListOfRegisteredShellExtensions(RegistryConfig.RegistryProvider rh)
        {
            string overlays = "";
            // overlays is filled through the ref parameter, while the item count comes back as the
            // return value.
            int count = rh.IterateShellOverlayIds(ref overlays);
            Log.LogDebug2("Shell overlayitem count is: " + count);
            Log.LogDebug2("Overlayitems are: " + overlays);
        }

        public static IDisposable Subscribe(IObserver<IFeatureEvent> observer)
        {
            return _mySubject.Subscribe(observer);
        }

        /// <summary>
        /// Creates the registry provider for the caller, names the log pipe and copies the file,
        /// pipe and level settings from the registry into Log.
        /// </summary>
        static void LoggingAndRegistryInitialize(ref RegistryConfig.RegistryProvider rh)
        {
            rh = new RegistryConfig.RegistryProvider();

            Log.PipeName = "SDC";
            
            Log.PeriodicFlush(null);

            Log.LogToFile = rh.LogToFile;
            Log.LogToPipe = rh.LogToPipe;
            Log.LogLevel = rh.LogLevel;
            
            // seed the last scan time with something really low, so at startup we are sure to look for changes
            rh.LastVaultModified = new DateTime(1970,1,1);
        }

		  /// <summary>
		  /// DeActivate runs first, so watching, syncing and the drive mapping stop before the
		  /// directors are disposed; credentials are stored only after the directors' Dispose
		  /// calls.
		  /// </summary>
		  public static void Shutdown()
		  {
				DeActivate();

            _mySubject.Deactivated = true;

#pragma warning disable 612
				Current.LayerDirectors.ForEach(u => u.Dispose());
#pragma warning restore 612

				Log.LogDebug0("Storing credentials");
				InfrastructureDirector.PersistenceManager.StoreCredentials();

				WireStatistics.Instance.LogStatistics(Log.Logging);
				Log.LogInformation("Application terminated normally");
		  }

		  /// <summary>
		  /// Returns false while a pending shell extension file with the -NEW suffix sits beside
		  /// the running assembly, which makes Initialize throw RebootToComplete.
		  /// </summary>
		  public static bool HasInstallationCompleted()
		  {
			  // equally ApplicationPath could be used, or the version of vdrive being used
			  // also note that this check needs to be done before the DomainDirector.GetCurrent() line in the Exec initialise
			  // otherwise the syncdrive service may attempt to use broken binaries	
			  string fullPath = Assembly.GetExecutingAssembly().Location;
			  var fileInfo = new FileInfo(fullPath);
			  string directory = fileInfo.DirectoryName;

			  String pendingShellExtensionFileName = directory + @"\" + @"UX.InteractionModel.ShellExt64-NEW.dll";

			  return !File.Exists(pendingShellExtensionFileName);
		  }

		  /// <summary>
		  /// Wraps the Vault client in LoggingVaultProvider, installs it on ProviderManager and
		  /// routes its auth changes to AuthManager; it reads the auth cookie, so it needs a
		  /// completed login. A DVConnectionException becomes UnableConnectVaultServer and any
		  /// other exception becomes ErrorConnectVaultServer, both logged as fatal.
		  /// </summary>
		  private static void InitializeVaultProvider()
		  {
				Log.LogInformation("Connecting to Vault server");
				IVaultProvider vault = null;

				try
				{
					vault = new Vault(InfrastructureDirector.PersistenceManager.Configuration,
						Path.GetTempPath(),
						ApplicationDirector.AuthManager.Auth.Cookie,
						new Reauthenticate(), 
						WireStatistics.Instance);

					IVaultProvider provider = new LoggingVaultProvider(vault);

					DomainDirector.ProviderManager.Vault = provider;
					provider.OnAuthChange += new AuthChangeHandler(ApplicationDirector.AuthManager.OnAuthChange);
				}
				catch (DVConnectionException dVException)
				{
					Log.LogError("Unable to connect to Vault server", dVException);
					Log.LogFatal("Application terminated abnormally");
					throw new ExecException(ExecException.UnableConnectVaultServer);
				}
				catch (System.Exception exception)
				{
					Log.LogError("Error connecting to Vault server", exception);
					Log.LogFatal("Application terminated abnormally");
					throw new ExecException(ExecException.ErrorConnectVaultServer);
				}
				return;
		  }

        /// <summary>
        /// Stores the fetched repositories and adds them to the watched folders. When the inner
        /// exception message contains "repository already exists" in any letter case,
        /// AddRepositories gets null, startup continues and Repositories keeps its earlier value.
        /// Any other failure becomes ErrorAttachingRepository.
        /// </summary>
        private static void InitializeRepositories()
        {
            try
            {
                Log.LogInformation("Attaching Repository");
                
                RepositoryCollection repCollection = DomainDirector.ProviderManager.Vault.GetRepositories(ApplicationDirector.AuthManager.UserAuth.lcid);
				
                Repositories = repCollection;
                DomainDirector.WatchedFoldersCollection.AddRepositories(repCollection);
            }
            catch (System.Exception ex)
            {
                if (ex.InnerException != null && ex.InnerException.Message.ToLower().Contains("repository already exists"))
                {
                    Log.LogInformation("Creating Repository: V-Drive");
                    DomainDirector.WatchedFoldersCollection.AddRepositories(null);
                }
                else
                {
                    Log.LogError("Error attaching Repository", ex);
                    Log.LogFatal("Application terminated abnormally");
                    throw new ExecException(ExecException.ErrorAttachingRepository);
                }
            }

        }

		  /// <summary>
		  /// Reads usage from the user profile, or from the test details when _useTestAuth is set,
		  /// and hands it to the minifilter; a nonzero error code returned through the ref argument
		  /// aborts startup with InitializationException.
		  /// </summary>
		  private static void InitializeUsage()
		  {
				Usage u;
				if (_useTestAuth)
					u = DomainDirector.ProviderManager.Vault.TESTGetUserDetails(ApplicationDirector.AuthManager.UserAuth.lcid).usage;
				else
					u = DomainDirector.ProviderManager.Vault.GetUserProfile(ApplicationDirector.AuthManager.UserAuth.lcid).usage;

				string localizedParameter = "";
				uint errorCode = 0;
				DomainDirector.MinifilterCommsManager.SetUsage(_productName, u, ref errorCode, ref localizedParameter);

				if (errorCode != 0)
				{
					throw new Infrastructure.SubstrateModel.InitializationException("MINIFILTER");
				}
		  }

		private static void InitializeMapDrive()
		{
			Log.LogInformation("Mapping virtual drive");

			string rootPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

			// IntPtr.Size is 4 in a 32-bit process, which selects ShellExt32.dll; in a 64-bit
			// process it is 8, which selects ShellExt64.dll.
			string extensionPath =
				rootPath + @"\" + (IntPtr.Size == 4 ? "UX.InteractionModel.ShellExt32.dll" : "UX.InteractionModel.ShellExt64.dll");

			// attempt to map the drive 
			if (!DomainDirector.MappedDriveManager.MapDrive
				(ApplicationConstants.DEFAULT_DRIVE_LETTER,
				InfrastructureDirector.DiskManager.DriveFolderUnderAppData, extensionPath, ApplicationConstants.ICON_INDEX, _productName))
			{
				Log.LogError("Failed to map virtual drive");
                Log.LogFatal("Application terminated abnormally");
                throw new ExecException(ExecException.CouldNotConnectToVDrive);
            }
		}

		  /// <summary>
		  /// Returns false, without touching the Vault, when login does not reach Authenticated;
		  /// the extensions and handlers wired above stay in place either way. After login the
		  /// order matters: the Vault provider needs the auth cookie, ProviderManager gets the DB
		  /// path and UserAuth before it activates, and the drive is mapped before usage and
		  /// repositories are set up and folders are watched.
		  /// </summary>
		  public static bool Activate(ICredentialsProvider credentialsProvider)
		  {
              ApplicationDirector.ExtensionManager.Compose();
			  ApplicationDirector.LoginStatusManager.Activate();

              ApplicationDirector.AuthManager.OnUserLoggedOut += AuthManager_OnUserLoggedOut;
              ApplicationDirector.AuthManager.OnUserReauthenticated += AuthManager_OnUserReauthenticated;
			  DomainDirector.SyncDriveEngine.OnUsageChanged += new SyncDriveEngine.UsageChanged(OnUsageChanged);

			  if (LoginStates.Authenticated != ApplicationDirector.AuthManager.UserLogin(credentialsProvider, false))
				  return false;

			Log.LogInformation("Connecting to Vault server");
			InitializeVaultProvider();

			DomainDirector.ProviderManager.DBName = PathManager.GetDBPath();
			DomainDirector.ProviderManager.UserAuth = ApplicationDirector.AuthManager.UserAuth;                  
                                                        
			DBAccess db = new DBAccess(DomainDirector.ProviderManager.DBName);
                                                        
			DomainDirector.MappedDriveManager.Activate(InfrastructureDirector.DiskManager.DriveFolderUnderAppData);
			DomainDirector.ProviderManager.Activate
				(InfrastructureDirector.PersistenceManager.Registry,
				PathManager.GetDBPath(),
				new DBQueueProvider(),
				db);

			DomainDirector.BackupManager.Activate
				(DomainDirector.ProviderManager.DB,
				DomainDirector.WatchedFoldersCollection.HandleWatcherAddedEvent,
				DomainDirector.WatchedFoldersCollection.HandleWatcherRemovedEvent,
				DomainDirector.WatchedFoldersCollection.HandleWatcherListChangedEvent,
				DomainDirector.ProviderManager.Queue);

			// Root status changes from the database and watcher removals both feed
			// MappedDriveManager._db_OnRootStatus.
			db.OnRootStatus += new DBAccess.RootStatusHandler(DomainDirector.MappedDriveManager._db_OnRootStatus);
			DomainDirector.BackupManager.OnWatcherRemoved += new BackupManager.WatcherRemoved(BackupManager_OnWatcherRemoved);

			if (!DomainDirector.NetworkAccessManager.IsInitialized)
			{
				Log.LogError("Error opening persistence database");
				Log.LogFatal("Application terminated abnormally");
				throw new ExecException(ExecException.ErrorOpeningPersistenceDatabase);
			}

			// The call to get user profile populates localised messages
			var userAuth = ApplicationDirector.AuthManager.UserAuth;

			VaultUser user = null;
			if (_useTestAuth)
			{
				user = DomainDirector.ProviderManager.Vault.TESTGetUserDetails(userAuth.lcid);
			}
			else
			{
				user = DomainDirector.ProviderManager.Vault.GetUserProfile(userAuth.lcid);
			}

			// Both flags are cleared even when no database file exists, so each setting of a flag
			// leads to at most one recreate.
			if (InfrastructureDirector.PersistenceManager.Registry.FirstRun || InfrastructureDirector.PersistenceManager.Registry.RecreateDB)
			{
				if (File.Exists(PathManager.GetDBPath()))
					DomainDirector.ProviderManager.RecreateDB();
				InfrastructureDirector.PersistenceManager.Registry.FirstRun = false;
				InfrastructureDirector.PersistenceManager.Registry.RecreateDB = false;
			}

			InitializeMapDrive();
			InitializeUsage(); /* calls usage().set() in minifilter */
			InitializeRepositories();

			// we need to wait, in case there are already watchers we pick them up via DB
			DomainDirector.WatchedFoldersCollection.CreateSyncDriveWatchedFolder();
			// the object to manage adding of watched folders
			DomainDirector.WatchedFoldersCollection.ConsumeWatchers(DomainDirector.ProviderManager.DB.GetWatchers());
			// process command line requests after the mapping has occured

			ApplicationDirector.CommandLineManager.ProcessCommandLinePostLogin();


			DomainDirector.MappedDriveManager.UpdateAllFoldersForCurrentDriveLetter();
			DomainDirector.ProviderManager.DB.ResetPartialDownload();
			DomainDirector.ProviderManager.DB.PurgeTempFiles();
			// The delta is stored before ReconcileFolders runs and before the folders start being
			// watched.
			DomainDirector.WatchedFoldersCollection.DeltaOfFilesOnDiskFromTheVault = DomainDirector.ProviderManager.DB.DeltaOfFilesOnDiskFromTheVault();
			DomainDirector.WatchedFoldersCollection.ReconcileFolders();
			DomainDirector.WatchedFoldersCollection.StartWatchingFolders(false);

            // The value is in seconds, read from configuration and passed to the engine as its
            // polling period.
            int PollingPeriod = InfrastructureDirector.PersistenceManager.Configuration.GetVaultPollingPeriodSeconds();

			DomainDirector.SyncDriveEngine.Activate
					(PollingPeriod,
					db,
					DomainDirector.ProviderManager.Vault,
					DomainDirector.ProviderManager.RegistryHandler,
					ApplicationDirector.AuthManager.UserAuth);

			DomainDirector.NetworkAccessManager.IsInitialized = true;

			DomainDirector.ExplorerCommsManager.Activate(200, new OSPipeFactory());

			// Comms end up enabled only when the USB modem manager reports no device connected.
			if (ApplicationDirector.USBModemManager.DeviceConnected)
			{
				// if we connected but the USB Modem is connected, disable comms
				DomainDirector.NetworkAccessManager.DisableComms();
			}
			else
			{
				DomainDirector.NetworkAccessManager.EnableComms();
			}

			return true;
		  }

		/// <summary>
		/// Recomputes the prevailing file status from the database after a watcher is removed, so
		/// the drive's root status follows the remaining watchers.
		/// </summary>
		static void BackupManager_OnWatcherRemoved(WatcherEntity entity)
		{
			DomainDirector.MappedDriveManager._db_OnRootStatus(DomainDirector.ProviderManager.DB.GetPrevailingFileStatus());
		}

        /// <summary>
        /// Stops folder watching before the engine stops processing and polling, then resets
        /// partial downloads and unmaps the drive; Shutdown calls it before disposing the
        /// directors.
        /// </summary>
        public static void DeActivate()
        {

			DomainDirector.WatchedFoldersCollection.StopWatchingFolders();
			DomainDirector.SyncDriveEngine.StopProcessing();
			DomainDirector.SyncDriveEngine.StopPollingTheVault();
			DomainDirector.ProviderManager.DB.ResetPartialDownload();

            DomainDirector.MappedDriveManager.UnMapDrive();
        }

		private static void AuthManager_OnUserLoggedOut()
        {
            // re-authentication required, our token has expired.
            // On a worker thread (the engine's own threads call the vault) stopping would abort the thread doing the re-authentication.
            if (System.Threading.Thread.CurrentThread.IsBackground) return;
			DomainDirector.SyncDriveEngine.StopProcessing();
			DomainDirector.SyncDriveEngine.StopPollingTheVault();
        }

        /// <summary>
        /// Restarts the processing and polling that AuthManager_OnUserLoggedOut stopped when it ran
        /// on a foreground thread.
        /// </summary>
        private static void AuthManager_OnUserReauthenticated()
        {
			DomainDirector.SyncDriveEngine.StartProcessing();
			DomainDirector.SyncDriveEngine.StartPollingTheVault();
        }

        /// <summary>
        /// Only a usage with allowed equal to zero triggers a fresh GetUserProfile call; the
        /// returned user is kept only in a local.
        /// </summary>
        private static void OnUsageChanged(Usage usage)
        {
            if (usage.allowed == 0) // if we are not allowed to use the service
            {
                // refresh user profile
                Domain.RESTModel.VaultUser vaultUser = DomainDirector.ProviderManager.Vault.GetUserProfile(ApplicationDirector.AuthManager.UserAuth.lcid);
            }
        }
        #endregion
    }
}
