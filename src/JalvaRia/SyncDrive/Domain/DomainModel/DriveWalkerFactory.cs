using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.RESTModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    public class DriveWalkerFactory
    {
        public enum WalkerType {Sync, Backup};
        
        /// <summary>
        /// Creates a Drive Walker
        /// </summary>
		/// <param name="type">The type of drive walker to create</param>
		/// <param name="path">The folder to walk.</param>
		/// <param name="maxFilesPerSync">Maximum number of files to synchronize.</param>
		/// <param name="vault">The vault with which to synchronize.</param>
		/// <param name="db">The database for storage.</param>
        /// <returns>The drive walker object.</returns>
        public static DriveWalker Create(WalkerType type, string path, int maxFilesPerSync, IVaultProvider vault, IDBProvider db)
        {
            switch (type)
            {
                case WalkerType.Sync:
                     return new SyncDriveWalker(path, maxFilesPerSync, vault, db);
                case WalkerType.Backup:
                     return new BackupDriveWalker(path, maxFilesPerSync, vault, db);
                default: 
					throw new System.Exception("Type " + type.ToString() + " is not supported");
            }
        }
    }
}
