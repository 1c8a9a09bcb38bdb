/*
 * Lets processes see whether a user is logged in, through a named pipe that exists only while
 * someone is. Activate hooks the AuthManager login and logout events, which create and release the
 * server pipe. IsloggedIn answers true at once when this instance owns the pipe. Otherwise it
 * tries to connect to the pipe by name, so another process can detect the login. The server drops
 * each connection as soon as it is made and waits again, serving one check at a time.
 * LoginStatusChangedFeatureEvent carries a status as a feature event.
 */
using System;
using System.IO;
using System.IO.Pipes;

using JalvaRia.Common;
using JalvaRia.SyncDrive.Application.TaskModel;

namespace JalvaRia.SyncDrive.Application.TaskModel
{
    public class LoginStatusManager : IFeatureManager, IDisposable 
    {
        private IObservable<IFeatureEvent> _observable;
        private IObserver<IFeatureEvent> _observer;

        /// <summary>
        /// Non-null while this instance has created the pipe and not released it.
        /// </summary>
        private NamedPipeServerStream _pipeStreamServer = null;

        public LoginStatusManager()
        {
        }

        public string Title
        {
            get { return "LoginStatusManager"; }
        }

        public void Initialize(System.IObservable<IFeatureEvent> observable, System.IObserver<IFeatureEvent> observer)
        {
            _observable = observable;
            _observer = observer;
        }

        public void StatusQuery(TextWriter writer)
        {
        }

        public void Dispose()
        {
            ReleaseLoggedInPipe();
        }

        public void Activate()
        {
            //When we log in
            if (ApplicationDirector.AuthManager != null )
            {
                // With no AuthManager nothing is hooked, and the pipe is created only by direct
                // calls.
                ApplicationDirector.AuthManager.OnUserLoggedIn += new AuthManager.UserLoggedIn(AuthManager_OnUserLoggedIn);
                ApplicationDirector.AuthManager.OnUserLoggedOut += new AuthManager.UserLoggedOut(AuthManager_OnUserLoggedOut);
            }
        }

        public bool IsloggedIn()
        {
            if (null != _pipeStreamServer) return true;

            bool loggedIn = true;
            NamedPipeClientStream pipeClient = null;

            try
            {
                pipeClient = new NamedPipeClientStream("Jalvaria.SyncDrive.LoggedInPipe"); //Using "local" server
                // Uses a 10 ms timeout. A TimeoutException means no server is listening, or the
                // server is busy with another client, since only one instance is allowed.
                pipeClient.Connect(10); //use timeout to control access
            }
            catch (TimeoutException)
            {
                loggedIn = false;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and also counted as logged out.
                Log.LogError("Exception connecting to pipe-seerver!", ex);
                loggedIn = false;
            }

            // The connection itself is the answer, so the client is closed at once.
            if (null != pipeClient)
            {
                pipeClient.Close();
                pipeClient.Dispose();
                pipeClient = null;
            }

            return loggedIn;
        }

        public void CreateLoggedInPipe()
        {
            if (null == _pipeStreamServer)
            {
                // A maxNumberOfServerInstances of 1 lets only one server stream with this name
                // exist at a time.
                _pipeStreamServer = new NamedPipeServerStream("Jalvaria.SyncDrive.LoggedInPipe", PipeDirection.InOut, 1,
                                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                _pipeStreamServer.BeginWaitForConnection(PipeServerCallback, null);
            }
        }

        private void PipeServerCallback(IAsyncResult ar)
        {
            // Runs on a pool thread. The field is checked before each step because logout may
            // release it meanwhile, and calls on an already disposed stream land in the
            // ObjectDisposedException catch.
            try
            {
                if (null != _pipeStreamServer)
                {
                    _pipeStreamServer.EndWaitForConnection(ar);
                }

                if (null != _pipeStreamServer)
                {
                    // Disconnecting frees the single instance so the next client can connect.
                    _pipeStreamServer.Disconnect();
                }

                if (null != _pipeStreamServer)
                {
                    _pipeStreamServer.BeginWaitForConnection(PipeServerCallback, null);
                }
            }
            catch (ObjectDisposedException)
            {
                // The pipe was released at log out
            }
            catch (Exception )
            {
                // A client gone abnormally leaves the pipe unusable: while logged in, a new one waits for the next client
                if (null != _pipeStreamServer)
                {
                    ReleaseLoggedInPipe();
                    CreateLoggedInPipe();
                }
            }
        }

        public void ReleaseLoggedInPipe()
        {
            if (null != _pipeStreamServer)
            {
                _pipeStreamServer.Close();
                _pipeStreamServer.Dispose();
                _pipeStreamServer = null;
            }
        }

        #region "Event Handlers"

        public void AuthManager_OnUserLoggedIn()
        {
            CreateLoggedInPipe();
        }

        public void AuthManager_OnUserLoggedOut()
        {
            ReleaseLoggedInPipe();
        }

        #endregion
    }

    class LoginStatusChangedFeatureEvent : FeatureEventBase
    {
        public bool AmLoggedIn { get; private set; }

        public LoginStatusChangedFeatureEvent(IFeatureManager manager, bool status)
            : base(manager)
        {
            base.Summary = "Log-in Status Changed";
            // Detail holds "True" or "False", matching AmLoggedIn.
            base.Detail = status.ToString();
            AmLoggedIn = status;
        }
    }

 }
