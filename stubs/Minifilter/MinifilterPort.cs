// Stand-in for the kernel minifilter driver (a device): it keeps what the program tells it.
using System;
using System.IO;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.RESTModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// The seam to the file-system filter driver (a kernel device). The program holds no protocol of
    /// that driver, so the port keeps what it is told: the product it serves, the allowed size, the
    /// local usage and whether it is attached to the drive.
    /// </summary>
    internal class MinifilterPort
    {
        #region Properties

        public string ProductName { get; private set; }

        public long Allowed { get; private set; }

        public long Used { get; private set; }

        public bool Attached { get; private set; }

        #endregion

        #region Methods

        /// <summary>Sets the quota of the drive; returns the driver's error code (0 = accepted).</summary>
        public uint SetUsage(string productName, long allowed, long used)
        {
            ProductName = productName;
            Allowed = allowed;
            Used = used;
            Attached = true;
            return 0;
        }

        /// <summary>Detaches from the drive.</summary>
        public void Detach(char driveLetter)
        {
            Attached = false;
        }

        #endregion
    }
}
