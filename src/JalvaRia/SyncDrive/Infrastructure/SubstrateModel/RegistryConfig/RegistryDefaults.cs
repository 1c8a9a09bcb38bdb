/*
 * Reads defaultServerTimeout once, in a static constructor that builds a RegistryProvider. So
 * RegistryProvider.SyncDriveRootKey must be set before RegistryDefaults is first used, and later
 * registry changes go unseen.
 */
namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.RegistryConfig
{
    public static class RegistryDefaults
    {
        private static int _defaultServerTimeout;
        public static int DefaultServerTimeout
        {
            get { return RegistryDefaults._defaultServerTimeout; }
            private set { RegistryDefaults._defaultServerTimeout = value; }
        }

        static RegistryDefaults()
        {
            RegistryProvider registryProvider = new RegistryProvider();
            DefaultServerTimeout = registryProvider.DefaultServerTimeout;
        }
    }
}
