using System;
using System.IO;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.RESTModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Keeps track of the service providers the domain works with: the vault, the local database and
    /// its write queue, the registry settings and the current login.
    /// </summary>
    public class ProviderManager : IFeatureManager, IDisposable
    {
        #region Properties

        /// <summary>The vault the files are synced with.</summary>
        public IVaultProvider Vault { get; set; }

        /// <summary>The current login.</summary>
        public UserAuth UserAuth { get; set; }

        /// <summary>Path of the local database file.</summary>
        public string DBName { get; set; }

        /// <summary>The local database.</summary>
        public IDBProvider DB { get; private set; }

        /// <summary>The queue every database change from the file system goes through.</summary>
        public IDBQueueProvider Queue { get; private set; }

        /// <summary>The registry settings.</summary>
        public IRegistryProvider RegistryHandler { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Takes the providers and opens the database; the network access manager counts as
        /// initialised only when the database opened.
        /// </summary>
        public void Activate(IRegistryProvider registryHandler, string dbPath, IDBQueueProvider queue, IDBProvider db)
        {
            RegistryHandler = registryHandler;
            DBName = dbPath;
            Queue = queue;
            DB = db;
            DomainDirector.NetworkAccessManager.IsInitialized = OpenDB();
        }

        /// <summary>
        /// Deletes the database file and creates it anew, with an empty schema.
        /// </summary>
        public void RecreateDB()
        {
            Log.LogInformation("Recreating database " + DBName);
            DB.Dispose();
            if (File.Exists(DBName))
            {
                File.Delete(DBName);
            }
            DomainDirector.NetworkAccessManager.IsInitialized = OpenDB();
        }

        /// <summary>
        /// Makes the next poll of the vault walk every change made since <paramref name="since"/>,
        /// and polls now when network access is allowed.
        /// </summary>
        public void ForceSync(DateTime since)
        {
            Log.LogInformation("Sync forced since " + since);
            DomainDirector.SyncDriveEngine.PollTheVaultSince(since, DomainDirector.NetworkAccessManager.AllowNetworkAccess);
        }

        /// <summary>
        /// The name of a database status code.
        /// </summary>
        public static string StatusToString(long status)
        {
            switch (status)
            {
                case DBConstants.SQLDB_STATUS_ERROR:
                    return "error";
                case DBConstants.SQLDB_STATUS_NONE:
                    return "none";
                case DBConstants.SQLDB_STATUS_PENDING:
                    return "pending";
                case DBConstants.SQLDB_STATUS_PROGRESS:
                    return "in progress";
                case DBConstants.SQLDB_STATUS_SYNCED:
                    return "synced";
                case DBConstants.SQLDB_STATUS_PAUSED:
                    return "idle";
                case DBConstants.SQLDB_STATUS_PENDING_ASSEMBLY:
                    return "pending assembly";
                default:
                    return status.ToString();
            }
        }

        private bool OpenDB()
        {
            try
            {
                return DB.Create();
            }
            catch (Exception ex)
            {
                Log.LogError("Cannot open database " + DBName, ex);
                return false;
            }
        }

        #endregion

        #region IFeatureManager Members

        public string Title
        {
            get { return "ProviderManager"; }
        }

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
        }

        public void StatusQuery(TextWriter writer)
        {
            writer.WriteLine("DBName: " + DBName);
            writer.WriteLine("DB set: " + (DB != null));
            writer.WriteLine("Vault set: " + (Vault != null));
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            if (Queue != null)
            {
                Queue.Dispose();
            }
            if (DB != null)
            {
                DB.Dispose();
            }
        }

        #endregion
    }
}
