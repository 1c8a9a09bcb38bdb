using System;
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel
{
    /// <summary>
    /// The InfrastructureDirector implements the singleton pattern.
    /// </summary>
    public class InfrastructureDirector : LayerDirectorBase
    {
        /// <summary>
        /// Infrastructure Title
        /// </summary>
        public override string Title
        {
            get { return "InfrastructureDirector"; }
        }

        /// <summary>
        /// The Threads
        /// </summary>
        private ThreadingManager _threadingManager;
        public ThreadingManager ThreadingManagerInstance
        {
            get { return _threadingManager; }
            set { _threadingManager = value; }
        }

        /// <summary>
        /// The Disk
        /// </summary>
        private DiskManager _diskManager;
        public DiskManager DiskManagerInstance
        {
            get { return _diskManager; }
            set { _diskManager = value; }
        }

        /// <summary>
        /// The Registry
        /// </summary>
        private PersistenceManager _persistenceManager;
        public PersistenceManager PersistenceManagerInstance
        {
            get { return _persistenceManager; }
            set { _persistenceManager = value; }
        }

        /// <summary>
        /// Constructor, setup the default set of managers
        /// </summary>
        public InfrastructureDirector()
            : base()
        {
            //
            // Create the ThreadingManager as a Singleton, add to features
            //
            ThreadingManagerInstance = new ThreadingManager();
            FeatureManagers.Add(ThreadingManagerInstance);

            //
            // Create the DiskManager as a Singleton, add to features
            //
            DiskManagerInstance = new DiskManager();
            FeatureManagers.Add(DiskManagerInstance);

            //
            // Create the PersistenceManager as a Singleton, add to features
            //
            PersistenceManagerInstance = new PersistenceManager();
            FeatureManagers.Add(PersistenceManagerInstance);
        }

        //
        // Single instance
        //
        private static InfrastructureDirector _current = null;
        /// <summary>
        /// There will be a single instance of the infrastructure director
        /// </summary>
        /// <example>InfrastructureDirector director = InfrastructureDirector.GetCurrent()</example>
        /// <returns>Returns a single instance of the InfrastructureDirector</returns>
        public static InfrastructureDirector GetCurrent()
        {
            if (_current == null) _current = new InfrastructureDirector();
            return _current;
        }
        /// <summary>
        /// Interface to the threading specific functions
        /// </summary>
        public static ThreadingManager ThreadingManager
        {
            get { return InfrastructureDirector.GetCurrent().ThreadingManagerInstance; }
        }
        /// <summary>
        /// Interface to the disk specific functions
        /// </summary>
        public static DiskManager DiskManager
        {
            get { return InfrastructureDirector.GetCurrent().DiskManagerInstance; }
        }
        /// <summary>
        /// Interface to the registry specific functions
        /// </summary>
        public static PersistenceManager PersistenceManager
        {
            get { return InfrastructureDirector.GetCurrent().PersistenceManagerInstance; }
        }

    }
}
