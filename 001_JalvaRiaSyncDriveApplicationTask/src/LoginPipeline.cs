using System.Xml.Serialization;

using JalvaRia.Common;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;

using JalvaRia.SyncDrive.Domain.DomainModel;


namespace JalvaRia.SyncDrive.Application.TaskModel
{
    public enum LoginStates
    {
        Unauthenticated,
        Authenticated,
        Cancelled,
        BadCredentials,
        Suspended,
        ConnectionProblem,
        ServerError,
        ProxyAuthRequired,
        MismatchedLCIDs,
        PartialContent
    };


    public interface ICredentialsProvider
    {
        bool Cancelled { get; }
        bool IsLoggedIn { get; }
        string Username { get; }

        void GetCredentials(string userName);
    }

}
