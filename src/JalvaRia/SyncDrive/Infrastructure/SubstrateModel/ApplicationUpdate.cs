using JalvaRia.Common;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.AppUpdate;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig;
using System;
using System.ComponentModel;
using System.Net;
using System.Threading;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig;


namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel
{
    public class ApplicationUpdateData
    {

        public String LocationOnDisk { get; set; }
        public UpdateType Type { get; set; }
        public String URL { get; set; }//location in cloud of application installer.
        public String Version { get; set; }
        public string Description { get; set; }
        public bool InitialUpdate { get; set; }
        public ApplicationUpdateData()
        {
            LocationOnDisk="";
            Type=UpdateType.Undef;
            URL="";
            Version="";
            InitialUpdate = true;
        }


    }

    /// <summary>
    /// This class deals with downloading an update for the SNC Client
    /// the actual installation of that update is handled elsewhere.
    /// </summary>
    public class ApplicationUpdate : IDisposable
    {

        /// <summary>
        /// Time to wait before starting a retrieval thread - in milliseconds
        /// </summary>
        public static int DUE_TIME = 500; //Half a second...

        /// <summary>
        /// Handler setup for passing back details of the application update to 
        /// the clients
        /// </summary>
        public delegate void UpdateAvailableNotificationHandler(ApplicationUpdateData updateData);
        public event UpdateAvailableNotificationHandler OnUpdateAvailable;

        /// <summary>
        /// Handler setup for passing back errors in the retrieval part of the process
        /// </summary>
        public delegate void UpdateNotificationErrorHandler(Exception e);
        public event UpdateNotificationErrorHandler OnUpdateError;

        private JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig.RegistryProvider _rh = null;
        private Thread _updateCheckThread;
        private int _checkPeriod;
        internal ApplicationUpdateData _updateData;
        private string _folderRootPath = null;
        private string _tempInstallFile = null;
        private WebClient _appUpdateWebClient;
        private bool _commsEnabled;

        public ApplicationUpdateData Data
        {
            get
            {
                return _updateData;
            }
            set
            {
                _updateData = value;
            }
        }

        public bool CommsEnabled
        {
            get { return _commsEnabled; }
            set { _commsEnabled = value; }
        }

        /// <summary>
        /// Check period in minutes (converted to miliseconds where applicable)
        /// </summary>
        public int UpdateCheckPeriod
        {
            get
            {
                return _checkPeriod;
            }
            set
            {
                _checkPeriod = value * 60 * 1000;
            }
        }

        /// <summary>
        /// Initializes a new instance of the ApplicationUpdate class that will use the default 
        /// settings in the RegistryProvider.
        /// </summary>
        public ApplicationUpdate(string folderRootPath, string tempInstallFile, bool initDisableComms)
        {
            _commsEnabled = !initDisableComms;

            _folderRootPath = folderRootPath;
            _rh = new RegistryProvider();
            _appUpdateWebClient = new WebClient();
            _tempInstallFile = tempInstallFile;
            _updateData = new ApplicationUpdateData();
        }

        public bool DoApplicationUpdate(JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig.SNCConfig config)
        {
            if (config.UpdateDetails != null)
            {
                _updateData.Type = (UpdateType)int.Parse(config.UpdateDetails.Mandatory);
                _updateData.URL = config.UpdateDetails.UpdateLocation;
                _updateData.Version = config.UpdateDetails.Version;

                SNCConfigWorker sncWorker = new SNCConfigWorker(_updateData, _folderRootPath, _tempInstallFile, OnUpdateAvailable);
                ThreadStart ts = new ThreadStart(sncWorker.getUpdatedApplication);
                _updateCheckThread = new Thread(ts);
                _updateCheckThread.Priority = ThreadPriority.Lowest;
                _updateCheckThread.Name = "ApplicationUpdateRetrieval thread ";
                _updateCheckThread.IsBackground = true;
                _updateCheckThread.Start();

            }
            return true;
        }

        public void deregisterDownloadCompleteEvent(DownloadProgressChangedEventHandler progressHandler, AsyncCompletedEventHandler completionHandler)
        {
            _appUpdateWebClient.DownloadFileCompleted -= completionHandler;
            _appUpdateWebClient.DownloadProgressChanged -= progressHandler;
        }

        /// <summary>
        /// Download the update, this function is synchronous, with notification using the .NET event architecture.
        /// </summary>
        /// <returns>true if terminated successfully with all clients notified</returns>
        public bool downloadUpdate(string locationOnDisk, DownloadProgressChangedEventHandler progressHandler, AsyncCompletedEventHandler completionHandler)
        {
            bool res = false;

            try
            {
                Uri url = new Uri(_updateData.URL);

                try
                {
                    if (null == _appUpdateWebClient)
                    {
                        _appUpdateWebClient = new WebClient();
                    }

                    _appUpdateWebClient.DownloadFileCompleted += completionHandler;
                    _appUpdateWebClient.DownloadProgressChanged += progressHandler;
                    _appUpdateWebClient.DownloadFileAsync(url, locationOnDisk);
                    Log.LogInformation("Update download initiated...");
                    res = true;
                }
                catch (WebException ex)
                {
                    Log.LogError("Error downloading update: ", ex);

                    if (null != OnUpdateError)
                    {
                        OnUpdateError(ex);
                    }

                    res = false;
                }
            }
            catch (Exception ex)
            {
                if (null != OnUpdateError)
                {
                    Log.LogError("Error downloading update", ex);
                    OnUpdateError(ex);
                }
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Cancels the current update requests and frees up the resources that are used for requesting them
        /// </summary>
        public void CancelApplicationUpdateDownload()
        {
            if (null != _appUpdateWebClient)
            {
                _appUpdateWebClient.CancelAsync();
            }
        }

        /// <summary>
        /// Cancels the current update requests and frees up the resources that are used for requesting them
        /// </summary>
        public void AbortApplicationUpdateDownload()
        {
            if (null != _appUpdateWebClient)
            {
                _appUpdateWebClient.Dispose();
                _appUpdateWebClient = null;
            }
        }

        /// <summary>
        /// Closes the object, aborting any running update threads
        /// </summary>
        public void Dispose()
        {
            try
            {
                //Kill off the thread used for establishing if there is an update...
                if (null != _updateCheckThread)
                {
                    _updateCheckThread.Abort();
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Exception terminating updater: ", ex);
            }

            if (null != _appUpdateWebClient)
            {
                _appUpdateWebClient.Dispose();
            }
        }
    }



}
