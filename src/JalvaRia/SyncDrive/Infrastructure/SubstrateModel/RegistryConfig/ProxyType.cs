namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig
{
    /// <summary>
    /// Values of the 'ProxyType' Registry entry (<see cref="RegistryProvider.ProxyType"/>); constants so that they
    /// serve as case labels on the int.
    /// </summary>
    public static class ProxyType
    {
        #region Constants

        /// <summary>
        /// Connect directly.
        /// </summary>
        public const int None = 0;

        /// <summary>
        /// Use the system's proxy settings (the default, <see cref="RegistrySettings.DEFAULT_PROXY_TYPE"/>).
        /// </summary>
        public const int Auto = 1;

        /// <summary>
        /// Use 'ProxyHost':'ProxyPort' with the stored proxy credentials.
        /// </summary>
        public const int Manual = 2;

        #endregion
    }
}
