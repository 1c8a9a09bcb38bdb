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

        public int Id { get; private set; }
        #endregion

        public ExecException(int id)
        {
            Id = id;
        }
    }
}
