using System;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// The settings the domain layer reads from and writes to the registry.
    /// </summary>
    public interface IRegistryProvider
    {
        /// <summary>
        /// Time of the last vault change already processed.
        /// </summary>
        DateTime LastVaultModified { get; set; }

        /// <summary>
        /// Batch limit of a drive walker.
        /// </summary>
        int MaxFilesPerSync { get; }

        /// <summary>
        /// Drive letter now mapped.
        /// </summary>
        string AssignedVDrive { get; set; }
    }
}
