using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Raised when a folder asked to be backed up is larger than the free space left in the vault;
    /// the folder is not backed up.
    /// </summary>
    public class BackupOfTooLargeFolderDisallowedFeatureEvent : FeatureEventBase
    {
        #region Constructors

        public BackupOfTooLargeFolderDisallowedFeatureEvent(IFeatureManager manager, string path, long cloudFreeSpace, long directorySize)
            : base(manager)
        {
            CloudFreeSpace = cloudFreeSpace;
            DirectorySize = directorySize;
            Summary = "Backup of a too large folder disallowed";
            Detail = path + ": " + directorySize + " bytes, " + cloudFreeSpace + " bytes free in the vault";
        }

        #endregion

        #region Properties

        /// <summary>Bytes still free in the vault.</summary>
        public long CloudFreeSpace { get; private set; }

        /// <summary>Bytes in the folder.</summary>
        public long DirectorySize { get; private set; }

        #endregion
    }
}
