/*
 * Holds the state shared by drive walkers: the root path, the database and vault providers, and a
 * per-instance count of walked files checked against the per-sync limit.
 */
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.RESTModel;
using System.Web;
namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    public abstract class DriveWalker
    {
        protected IDBProvider _db;
        protected string _parentFolder;
        /// <summary>
        /// Starts at zero for each instance and is not reset here.
        /// </summary>
        protected int _walkedFilesToUpdate = 0;
        protected int _maxFilesPerSync;
        protected IVaultProvider _vault;

        public abstract void Go();
        protected abstract void Go(string path);

        public DriveWalker(string path, int maxFilesPerSync, IVaultProvider vault, IDBProvider db)
        {
            _parentFolder = path;
            _maxFilesPerSync = maxFilesPerSync;
            _vault = vault;
            _db = db;
        }
    }
}
