/*
 * Defines the login outcomes and the contract a credentials source meets. Members after
 * PartialContent are aliases that share a primary state's value, so an alias compares equal to
 * that state.
 */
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
        PartialContent,

        // Names the login dialog and the credentials provider use, each mapped onto the state it stands for
        Success = Authenticated,
        LOGIN_SUCCEEDED = Authenticated,
        Aborted = Cancelled,
        LOGIN_CANCELLED = Cancelled,
        LoginExit = Cancelled,
        InvalidCredentials = BadCredentials,
        AccountSuspended = Suspended,
        RequestTimeout = ConnectionProblem,
        ServiceUnAvailable = ServerError,
        ProxyAuthFailure = ProxyAuthRequired,
        LOGIN_DISPLAY_LOCALE_MISSING = MismatchedLCIDs,
        /// <summary>
        /// Unknown has the same value as Unauthenticated, the first member and so zero. Zero is
        /// also the default of an unset LoginStates field.
        /// </summary>
        Unknown = Unauthenticated
    };


    public interface ICredentialsProvider
    {
        bool Cancelled { get; }
        bool IsLoggedIn { get; }
        string Username { get; }

        void GetCredentials(string userName);
    }

}
