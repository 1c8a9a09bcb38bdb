using System;
using System.IO;
using System.Threading;
using System.Net;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;

namespace JalvaRia.SyncDrive.Application.TaskModel
{
  public class ApplicationUpdateManager : IFeatureManager, System.IDisposable
  {
    public PersistenceManager Persistence { get { return InfrastructureDirector.PersistenceManager; } } 


    public class UpdateDownTimeoutEvent : FeatureEventBase
    {
      public ApplicationUpdateData UpdateData { get; private set; }
      public UpdateDownTimeoutEvent(IFeatureManager manager, ApplicationUpdateData updateData)
        : base(manager)
      {
        UpdateData = updateData;
        Summary = "An update of the application is available.";
        Detail = "Version: " + UpdateData.Version + " Installer: " + UpdateData.LocationOnDisk + " type: " + UpdateData.Type;
      }
    }

    public class ManualUpdateEvent : FeatureEventBase
    {
      public ApplicationUpdateData UpdateData { get; private set; }
      public ManualUpdateEvent(IFeatureManager manager, ApplicationUpdateData updateData)
        : base(manager)
      {
        UpdateData = updateData;
        Summary = "A manual update of the application has been requested.";
        Detail = "Version: " + UpdateData.Version + " Installer: " + UpdateData.LocationOnDisk + " type: " + UpdateData.Type;
      }
    }

    public class NewUpdateAvailableEvent : FeatureEventBase
    {
      public ApplicationUpdateData UpdateData { get; private set; }
      public NewUpdateAvailableEvent(IFeatureManager manager, ApplicationUpdateData updateData)
        : base(manager)
      {
        UpdateData = updateData;
        Summary = "An update of the application is available.";
        Detail = "Version: " + UpdateData.Version + " Installer: " + UpdateData.LocationOnDisk + " type: " + UpdateData.Type;
      }
    }

    public class DownloadErrorEvent : FeatureEventBase
    {
      public string Installer { get; private set; }
      public string Version { get; private set; }
      public Exception DownloadException { get; private set; }
      public DownloadErrorEvent(IFeatureManager manager, string pathToInstaller, string version, Exception ex)
        : base(manager)
      {
        Installer = pathToInstaller;
        Version = version;
        DownloadException = ex;
        Summary = "An error occurred when downloading the update for the application.";
        Detail = "Error: " + DownloadException.Message;
        if (null != DownloadException.InnerException)
        {
            Detail = Detail + ". Further details: "  + DownloadException.InnerException.Message;
        }
      }
    }

    public class UpdateDownloadedEvent : FeatureEventBase
    {
      public string Installer { get; private set; }
      public string Version { get; private set; }
      public UpdateDownloadedEvent(IFeatureManager manager, string pathToInstaller, string version)
        : base(manager)
      {
        Installer = pathToInstaller;
        Version = version;
        Summary = "The update for the application has been downloaded.";
        Detail = "Downloaded to : " + Installer;
      }
    }

    private IObserver<IFeatureEvent> _observer;

    /// <summary>
    /// attribution _applicationUpdate downloads/manage a new Installer if any.
    /// </summary>
    private ApplicationUpdate _applicationUpdate = null;

    /// <summary>
    /// attribution _configurationUpdate download the new configuration file config.xml
    /// when the file has been updated and read.
    /// if _configurationUpdate detect a new application then it invoke _applicationUpdate 
    /// object to download a new install.
    /// </summary>
    private SNCConfigurationUpdate _configurationUpdate = null;

    private DownloadProgressChangedEventHandler _progressHandler = null;

    // attributes to keep track of the app update info provided by the service.
    private ApplicationUpdateData _updateData;

    // Flag to indicate the initial update
    private bool _initialUpdate = false;

    private int _checkPeriod; // milliseconds
    private Timer _updateTimer = null;

    // Attributes for the download timer update
    private Timer _updateInstallerDownloadTimer = null;
    private static int INSTALLER_DOWNLOAD_CHECK_PERIOD = 300000; // milliseconds

    private bool _updateInterrupted = false;
    public string Title
    {
        get { return "ApplicationUpdateManager"; }
    }

    public int UpdateCheckPeriod
    {
        get { return _checkPeriod; }
        set { _checkPeriod = value * 60 * 1000; }          // minutes to milliseconds
    }

    public UpdateType Type
    {
        get { return null != _updateData ? _updateData.Type : UpdateType.Unavailable ; }
    }

    public string UpdateVersion
    {
        get { return null != _updateData ? _updateData.Version : null; }
    }

    public bool UpdateInterrupted { get => _updateInterrupted; set => _updateInterrupted = value; }

    public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
    {
      try
      {
        if (null == observer)
        {
          throw new ArgumentNullException("ApplicationUpdateManager observer");
        }

        _observer = observer;

        // Remove any temp file that's still there
        RemoveTempInstallFile();

        _configurationUpdate = new SNCConfigurationUpdate(
            null != ApplicationDirector.CommandLineManager.OpCo ? ApplicationDirector.CommandLineManager.OpCo : Persistence.Registry.SNCConfigOpCo, false);

        if (null == _configurationUpdate)
        {
          return;
        }

        _applicationUpdate = new ApplicationUpdate(PathManager.GetFolderRootPath(), ApplicationConstants.TEMP_INSTALL_FILE, false);
        _applicationUpdate.OnUpdateAvailable += new ApplicationUpdate.UpdateAvailableNotificationHandler(OnupdateAvailable);
        _applicationUpdate.OnUpdateError += new ApplicationUpdate.UpdateNotificationErrorHandler(OnupdateError);
      }
      catch (Exception ex)
      {
            Log.LogError("Error initialising configuration", ex);
            Log.LogFatal("Application terminated abnormally.");
            throw new ExecException(ExecException.ErrorLoadingConfiguration);          
      }
    }

    private void InitialiseUpdateData(SNCConfig sncConfig)
    {
      /************************************************************
       * 
       * UpdateDetails are all optional in the schema, so a null
       * value is just an indication that instead, Individual tags 
       * will be present. It's (still) important to set the update data
       * even when UpdateDetails == null, because the Individual tags 
       * will have altered _configurationUpdate.SNCConfig - which is 
       * the source for all update data.
       * 
       * ***********************************************************/
      if (null != sncConfig.UpdateDetails)
      {
        _updateData = new ApplicationUpdateData();
        _updateData.Version = sncConfig.UpdateDetails.Version;
        _updateData.Description = sncConfig.UpdateDetails.Description;
        _updateData.URL = sncConfig.UpdateDetails.UpdateLocation;
        if (null != sncConfig.UpdateDetails.Mandatory)
        {
          int modeCode;
          modeCode = System.Convert.ToInt32(this._configurationUpdate.SNCConfig.UpdateDetails.Mandatory);
          switch (modeCode)
          {
            case (int)UpdateType.Mandatory:
            case (int)UpdateType.Optional:
              _updateData.Type = (UpdateType)modeCode;
              break;
            default:
              _updateData.Type = UpdateType.Unavailable;
              break;
          }
        }
      }
    }

    public void RetrieveConfiguration()
    {
        try
        {
            if (null != _configurationUpdate)
            {
                _configurationUpdate.DoUpdate();

                Persistence.LoadConfig(_configurationUpdate.SNCConfig);

                InitialiseUpdateData(_configurationUpdate.SNCConfig);
            }
        }
        catch (Exception ex)
        {
          Log.LogError("Error loading configuration", ex);
          throw new ExecException(ExecException.ErrorLoadingConfiguration);
        }
    }

    /// <summary>
    /// Perform the initial update
    /// </summary>
    public void PerformInitialUpdate()
    {
      try
      {
        if (null != _applicationUpdate)
        {
          _initialUpdate = true;
          _applicationUpdate.DoApplicationUpdate(this._configurationUpdate.SNCConfig);
        }
      }
      catch (Exception ex)
      {
        Log.LogError("Error retrieving update", ex);
        Log.LogFatal("Application terminated abnormally.");
        throw new ExecException(ExecException.ErrorLoadingConfiguration);
      }
    }

    public void StartPeriodicUpdateChecks()
    {
      if (null == _updateTimer)
      {
        // Start the timer - only if check period is set to non-zero.
        if (Persistence.Configuration.GetUpdateCheckPeriodMinutes() > 0)
        {
          int updateCheckPeriod = Persistence.Configuration.GetUpdateCheckPeriodMinutes() * 60 * 1000;
          _updateTimer = new Timer(new TimerCallback(CheckForUpdates), null, updateCheckPeriod, updateCheckPeriod);
        }
      }
    }

    public void StartManualUpdate()
    {
        if (null == _updateData)
        {
            Log.LogDebug0("No update information received; no manual update to start.");
            return;
        }
        _updateData.InitialUpdate = _initialUpdate;
        Log.LogDebug0("Starting manual update...");
        _observer.OnNext(new ManualUpdateEvent(this, _updateData));
    }
      
    private void CheckForUpdates(object stateInfo)
    {
      try
      {
        if (null != _configurationUpdate)
        {
          _configurationUpdate.DoUpdate();

          Persistence.LoadConfig(_configurationUpdate.SNCConfig);

          if (null != _applicationUpdate)
          {
            _initialUpdate = false;
            _applicationUpdate.DoApplicationUpdate(this._configurationUpdate.SNCConfig);
          }
        }
      }
      catch (Exception exc)
      {
        Log.LogDebug0("Error retrieving application update: " + exc.Message);
      }
      Log.LogInformation("exit here");
    }

    public void Dispose()
    {
      if (null != _applicationUpdate)
      {
        _applicationUpdate.Dispose();
      }
      if (null != _configurationUpdate)
      {
        _configurationUpdate.Dispose();
      }
      if (null != _updateTimer)
      {
        _updateTimer.Dispose();
      }
      if (null != _updateInstallerDownloadTimer)
      {
        _updateInstallerDownloadTimer.Dispose();
      }
    }

    public static void RemoveTempInstallFile()
    {
      string installerPath = PathManager.GetFolderRootPath() + ApplicationConstants.TEMP_INSTALL_FILE;
      if (System.IO.File.Exists(installerPath))
      {
        System.IO.File.Delete(installerPath);
      }
    }

    public void StatusQuery(TextWriter writer) { }

    /************************************************************
     * 
     * Having got to this stage, we now have information about
     * the new update - which is sent to the Task Icon through
     * the Observer to ask the user what to do.  Nothing here is
     * involved in doing the actual update of the application,
     * although there is another section of code handling downloading
     * the update from the given URL, and starting the installation
     * program - which is no longer part of this application - once that 
     * has been done.
     * 
     ***********************************************************/
    private void OnupdateAvailable(ApplicationUpdateData updateData)
    {
      if (null != updateData)
      {
        updateData.InitialUpdate = _initialUpdate;
        _updateData = updateData;
        // No periodic checks while the update is offered; StartPeriodicUpdateChecks resumes them
        if (null != _updateTimer)
        {
          _updateTimer.Dispose();
          _updateTimer = null;
        }
        Log.LogDebug0("Update available...");
        _observer.OnNext(new NewUpdateAvailableEvent(this, updateData));
      }
      else
      {
        StartPeriodicUpdateChecks();
      }
    }
    private void OnupdateError(Exception ex)
    {
      _observer.OnNext(new DownloadErrorEvent(this, PathManager.GetFolderRootPath() + ApplicationConstants.TEMP_INSTALL_FILE, UpdateVersion, ex));
    }

    public void DownloadApplicationUpdate(DownloadProgressChangedEventHandler progressHandler)
    {
      _progressHandler = progressHandler;
      StartTimeoutCheck(); 

      string pathToInstaller = PathManager.GetFolderRootPath() + ApplicationConstants.TEMP_INSTALL_FILE;

      _applicationUpdate.downloadUpdate(pathToInstaller, _progressHandler, OnupdateDownloaded);
    }

    public void OnupdateDownloaded(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
    {
      KillTimeoutCheck();

      // Use pathname of the installer to be passed on
      string pathToInstaller = PathManager.GetFolderRootPath() + ApplicationConstants.TEMP_INSTALL_FILE;

      if (!e.Cancelled && (null == e.Error))
      {
        Log.LogDebug0("Download of update complete...");
        _observer.OnNext(new UpdateDownloadedEvent(this, pathToInstaller, UpdateVersion));
      }
      else
      {
        if (e.Cancelled)
        {
          Log.LogDebug0("Download cancelled...");
        }
        else if (e.Error != null)
        {
          Log.LogError("Error during application update download.", e.Error);
          _observer.OnNext(new DownloadErrorEvent(this, pathToInstaller, UpdateVersion, e.Error));
        }
      }
      _applicationUpdate.deregisterDownloadCompleteEvent(_progressHandler, OnupdateDownloaded);
    }

    /************************************************************
     * 
     * Functions to monitor the update timer and to handle interaction
     * with the Installer downlaod via the progress handler to ensure
     * that any problems where progress is not made result in a 
     * more positive outcome than a hung process and a lost update
     * 
     ***********************************************************/
    private void StartTimeoutCheck()
    {
      _updateInstallerDownloadTimer = new Timer(new TimerCallback(InstallerDownloadTimeout),
                                                 null,  //state information
                                                 INSTALLER_DOWNLOAD_CHECK_PERIOD,  //dueTime
                                                 INSTALLER_DOWNLOAD_CHECK_PERIOD); //period
    }

    private void KillTimeoutCheck()
    {
      if (null != _updateInstallerDownloadTimer)
      {
        _updateInstallerDownloadTimer.Dispose();
        _updateInstallerDownloadTimer = null;
      }
    }

    private void InstallerDownloadTimeout(object stateInfo)
    {
      Log.LogDebug0("Downloading of application update timed out.");
      _observer.OnNext(new UpdateDownTimeoutEvent(this, _updateData ?? _applicationUpdate.Data));

      KillTimeoutCheck();

      _applicationUpdate.deregisterDownloadCompleteEvent(_progressHandler, OnupdateDownloaded);
      _applicationUpdate.CancelApplicationUpdateDownload(); 
      StartPeriodicUpdateChecks();

    }

    /************************************************************
     * 
     * CancelApplicationUpdateDownload deals with cancellation
     * of the download.
     * 
     * ***********************************************************/
    public void CancelAppUpdate()
    {
      if (null != _applicationUpdate)
      {
        _applicationUpdate.CancelApplicationUpdateDownload();
        StartPeriodicUpdateChecks();
      }
    }

    public void HandleNetworkDisconnect()
    {
      if (null != this._applicationUpdate)
      {
        _applicationUpdate.AbortApplicationUpdateDownload();
        StartPeriodicUpdateChecks();
      }
    }
  }
}
