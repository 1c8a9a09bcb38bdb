using System;
using System.IO;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.RESTModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Takes care of the connection with the file-system filter driver and of the quota: it keeps the
    /// vault usage, works out the local usage (vault usage plus what the drive holds that the vault
    /// does not), hands both to the driver, stops uploads while the vault is full and raises an event
    /// whenever the local usage crosses the allowed size.
    /// </summary>
    public class MinifilterCommsManager : IFeatureManager, IDisposable
    {
        #region Events

        public delegate void LocalStorageChanged(Usage usage, long usageReported);

        /// <summary>Raised when the local usage reaches the allowed size.</summary>
        public event LocalStorageChanged OnLocalStorageLimitReached;

        /// <summary>Raised when the local usage falls back under the allowed size.</summary>
        public event LocalStorageChanged OnLocalStorageNowAvailable;

        #endregion

        #region Fields

        private readonly object _lock = new object();
        private readonly MinifilterPort _port = new MinifilterPort();
        private bool _localLimitReached;

        #endregion

        #region Properties

        /// <summary>The last vault usage known.</summary>
        public Usage Usage { get; set; }

        /// <summary>True while the vault has no room for the next upload; uploads wait meanwhile.</summary>
        public bool IsVaultStorageLimitReached { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// First hand-over of the usage to the driver; a non-zero <paramref name="errorCode"/> means the
        /// driver refused it, with <paramref name="localizedParameter"/> naming the product.
        /// </summary>
        public void SetUsage(string productName, Usage usage, ref uint errorCode, ref string localizedParameter)
        {
            Usage = usage;
            errorCode = _port.SetUsage(productName, usage.allowed, usage.total);
            if (errorCode != 0)
            {
                localizedParameter = productName;
                Log.LogError("Minifilter refused the usage of " + productName + ": " + errorCode);
                return;
            }
            LocalUsageChanged();
        }

        /// <summary>
        /// True when uploading <paramref name="size"/> more bytes would take the vault over the allowed
        /// size; the vault then counts as full, so the upload loop stops.
        /// </summary>
        public bool IsUsageLevelExceeded(long size)
        {
            Usage usage = Usage;
            if (usage == null || usage.total + size <= usage.allowed)
            {
                return false;
            }
            Log.LogInformation("Upload of " + size + " bytes would exceed the vault quota");
            IsVaultStorageLimitReached = true;
            return true;
        }

        /// <summary>
        /// Works out the local usage again, hands it to the driver, sets the vault-full flag and raises
        /// OnLocalStorageLimitReached or OnLocalStorageNowAvailable when the local usage crossed the allowed size.
        /// </summary>
        public void LocalUsageChanged()
        {
            Usage usage = Usage;
            if (usage == null)
            {
                return;
            }
            long local = usage.total + DomainDirector.WatchedFoldersCollection.DeltaOfFilesOnDiskFromTheVault;
            LocalStorageChanged raise = null;
            lock (_lock)
            {
                _port.SetUsage(_port.ProductName, usage.allowed, local);
                IsVaultStorageLimitReached = usage.total >= usage.allowed;
                bool reached = local >= usage.allowed;
                if (reached != _localLimitReached)
                {
                    _localLimitReached = reached;
                    raise = reached ? OnLocalStorageLimitReached : OnLocalStorageNowAvailable;
                }
            }
            if (raise != null)
            {
                raise(usage, local);
            }
        }

        /// <summary>
        /// Detaches the driver from the drive before the drive is unmapped.
        /// </summary>
        public void Detach(char driveLetter)
        {
            _port.Detach(driveLetter);
        }

        #endregion

        #region IFeatureManager Members

        public string Title
        {
            get { return "MinifilterCommsManager"; }
        }

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
        }

        public void StatusQuery(TextWriter writer)
        {
            writer.WriteLine("Allowed: " + _port.Allowed + ", used locally: " + _port.Used + ", attached: " + _port.Attached);
            writer.WriteLine("Vault storage limit reached: " + IsVaultStorageLimitReached + ", local limit reached: " + _localLimitReached);
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion
    }
}
