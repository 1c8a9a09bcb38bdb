using System;

namespace JalvaRia.SyncDrive.Application.TaskModel
{
    public class ExecException : Exception
    {
        #region Exception Ids
        public const int ErrorNoNetworkConnection       = 0;
        public const int ErrorLoadingConfiguration      = 1;
        public const int UnableConnectAuthServer        = 2;
        public const int ErrorConnectAuthServer         = 3;
        public const int UnableConnectVaultServer       = 4;
        public const int ErrorConnectVaultServer        = 5;
        public const int ErrorAttachingRepository       = 6;
        public const int ErrorOpeningPersistenceDatabase = 7;
        public const int CouldNotConnectToVDrive        = 8;
        public const int RebootToComplete               = 9;

        /// <summary>
        /// The names the UI layer uses for some of the ids above, each mapped onto its id.
        /// </summary>
        public enum ExecExceptionId
        {
            ERROR_NO_NETWORK         = ErrorNoNetworkConnection,
            ERROR_CONFIGURATION      = ErrorLoadingConfiguration,
            INSTALLATION_IN_PROGRESS = RebootToComplete
        }

        public int Id { get; private set; }
        #endregion

        public ExecException(int id)
        {
            Id = id;
        }

        /// <summary>
        /// Creates the exception from the UI layer's name for its id.
        /// </summary>
        public ExecException(ExecExceptionId id) : this((int)id)
        {
        }
    }
}
