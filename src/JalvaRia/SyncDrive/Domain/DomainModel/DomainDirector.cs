using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Entry point of the domain layer. Knows about all the tiers and handles orchestration
    /// of all minor managers. Is the root of all objects (all pass through it).
    /// </summary>
    public class DomainDirector : LayerDirectorBase
    {
        #region fields

        /// <summary>
        /// Keeps track of the service providers.
        /// </summary>
        public ProviderManager ProviderManagerInstance { get; set; }

        /// <summary>
        /// Takes care of the connections with the driver.
        /// </summary>
        public MinifilterCommsManager MinifilterCommsManagerInstance { get; set; }

        /// <summary>
        /// Manages backups.
        /// </summary>
        public BackupManager BackupManagerInstance { get; set; }

        /// <summary>
        /// Takes care of the interactions with the explorer handler, notifications, and requests.
        /// </summary>
        public ExplorerCommsManager ExplorerCommsManagerInstance { get; set; }

        /// <summary>
        /// Valid folders to be synchronized.
        /// </summary>
        public WatchedFoldersCollection WatchedFoldersCollectionInstance { get; set; }

        /// <summary>
        /// Manages folder mapping and unmapping.
        /// </summary>
        public MappedDriveManager MappedDriveManagerInstance { get; set; }

        public NetworkAccessManager NetworkManagerInstance { get; set; }

        public SyncDriveEngine SyncDriveEngineInstance { get; set; }

        #endregion

        #region properties
        public override string Title
        {
            get { return "DomainDirector"; }
        }

        #endregion

        #region construction
        public DomainDirector()
        {
            ProviderManagerInstance = new ProviderManager();
            base.FeatureManagers.Add(ProviderManagerInstance);

            MinifilterCommsManagerInstance = new MinifilterCommsManager();
            base.FeatureManagers.Add(MinifilterCommsManagerInstance);

            BackupManagerInstance = new BackupManager();
            base.FeatureManagers.Add(BackupManagerInstance);

            ExplorerCommsManagerInstance = new ExplorerCommsManager();
            base.FeatureManagers.Add(ExplorerCommsManagerInstance);

            WatchedFoldersCollectionInstance = new WatchedFoldersCollection();
            base.FeatureManagers.Add(WatchedFoldersCollectionInstance);

            MappedDriveManagerInstance = new MappedDriveManager();
            base.FeatureManagers.Add(MappedDriveManagerInstance);

            NetworkManagerInstance = new NetworkAccessManager();
            base.FeatureManagers.Add(NetworkManagerInstance);

            SyncDriveEngineInstance = new SyncDriveEngine();
            base.FeatureManagers.Add(SyncDriveEngineInstance);
        }
        #endregion

        #region access
        /// <summary>
        /// Access is through this method. It is static, we can think of moving to a container
        /// implementation.
        /// </summary>
        private static DomainDirector _current;
        public static DomainDirector GetCurrent()
        {
            if (_current == null)
            {
                _current = new DomainDirector();
            }

            return _current;
        }

        #endregion

        #region convenience methods
        /// <summary>
        /// Static convenience methods for the components. Not a very good idea when we think of how they
        /// are used. We are violating DI principle because of these.. but no other place to call them anyway.
        /// </summary>
        public static ProviderManager ProviderManager
        {
            get { return GetCurrent().ProviderManagerInstance; }
        }

        public static MinifilterCommsManager MinifilterCommsManager
        {
            get { return GetCurrent().MinifilterCommsManagerInstance; }
        }

        public static BackupManager BackupManager
        {
            get { return GetCurrent().BackupManagerInstance; }
        }

        public static ExplorerCommsManager ExplorerCommsManager
        {
            get { return GetCurrent().ExplorerCommsManagerInstance; }
        }

        public static WatchedFoldersCollection WatchedFoldersCollection
        {
            get { return GetCurrent().WatchedFoldersCollectionInstance; }
        }

        public static MappedDriveManager MappedDriveManager
        {
            get { return GetCurrent().MappedDriveManagerInstance; }
        }

        public static NetworkAccessManager NetworkAccessManager
        {
            get { return GetCurrent().NetworkManagerInstance; }
        }

        public static SyncDriveEngine SyncDriveEngine
        {
            get { return GetCurrent().SyncDriveEngineInstance; }
        }
        #endregion


    }
}
