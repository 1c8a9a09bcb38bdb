using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Takes care of the requests of the explorer (shell extension). They come over the named pipe
    /// <see cref="PipeName"/>, one line per request, and each gets a one-line reply:
    /// "BACKUP &lt;folder&gt;" and "UNBACKUP &lt;folder&gt;" start and stop the backup of a folder, answered
    /// "OK", "TOOLARGE" (the folder does not fit in the vault) or "ERROR &lt;reason&gt;". A request becomes
    /// a todo row and wakes the backup manager.
    /// </summary>
    public class ExplorerCommsManager : IFeatureManager, IDisposable
    {
        #region Constants

        public const string PipeName = "Jalvaria.SyncDrive.Explorer";
        public const string BackupRequest = "BACKUP";
        public const string UnbackupRequest = "UNBACKUP";

        #endregion

        #region Fields

        private OSPipeFactory _pipeFactory;
        private int _maxConnections;
        private Thread _listenerThread;
        private volatile bool _stopping;

        #endregion

        #region Methods

        /// <summary>
        /// Starts serving the pipe, with at most <paramref name="maxConnections"/> connections at once.
        /// </summary>
        public void Activate(int maxConnections, OSPipeFactory pipeFactory)
        {
            _pipeFactory = pipeFactory;
            _maxConnections = maxConnections;
            _stopping = false;
            _listenerThread = new Thread(Listen);
            _listenerThread.Name = "Explorer pipe thread";
            _listenerThread.IsBackground = true;
            _listenerThread.Start();
        }

        private void Listen()
        {
            while (!_stopping)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    pipe = _pipeFactory.CreateServer(PipeName, _maxConnections);
                    pipe.WaitForConnection();
                    if (_stopping)
                    {
                        pipe.Dispose();
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(Serve, pipe);
                }
                catch (Exception ex)
                {
                    if (pipe != null)
                    {
                        pipe.Dispose();
                    }
                    Log.LogError("Explorer pipe failed", ex);
                    Thread.Sleep(1000);
                }
            }
        }

        private void Serve(object state)
        {
            using (NamedPipeServerStream pipe = (NamedPipeServerStream)state)
            {
                try
                {
                    StreamReader reader = new StreamReader(pipe);
                    StreamWriter writer = new StreamWriter(pipe);
                    writer.AutoFlush = true;
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        writer.WriteLine(HandleRequest(line));
                    }
                }
                catch (Exception ex)
                {
                    Log.LogDebug0("Explorer pipe connection ended: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Carries out one request line and returns the reply line.
        /// </summary>
        internal string HandleRequest(string line)
        {
            Log.LogDebug0("Explorer request: " + line);
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string path = space < 0 ? "" : line.Substring(space + 1).Trim();
            long operation;
            switch (verb)
            {
                case BackupRequest:
                    operation = DBConstants.SQLDB_OPERATION_BACKUP_TODO;
                    if (!Directory.Exists(path))
                    {
                        return "ERROR no such folder";
                    }
                    if (!DomainDirector.BackupManager.FitsInVault(path))
                    {
                        return "TOOLARGE";
                    }
                    break;
                case UnbackupRequest:
                    operation = DBConstants.SQLDB_OPERATION_REMOVE_BACKUP_TODO;
                    if (path.Length == 0)
                    {
                        return "ERROR no folder";
                    }
                    break;
                default:
                    return "ERROR unknown request";
            }

            ProviderManager providers = DomainDirector.ProviderManager;
            TodoEntity todo = null;
            providers.Queue.AddToBuffer(path, p => todo = providers.DB.AddTodo((string)p, operation));
            providers.Queue.EmptyBuffer();
            if (todo == null)
            {
                return "ERROR not recorded";
            }
            DomainDirector.BackupManager.SetBackupEvent();
            return "OK";
        }

        #endregion

        #region IFeatureManager Members

        public string Title
        {
            get { return "ExplorerCommsManager"; }
        }

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
        }

        public void StatusQuery(TextWriter writer)
        {
            writer.WriteLine("Pipe " + PipeName + " served: " + (_listenerThread != null && !_stopping));
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Stops serving the pipe: the listener is woken by a connection of its own and ends.
        /// </summary>
        public void Dispose()
        {
            if (_listenerThread == null)
            {
                return;
            }
            _stopping = true;
            try
            {
                using (NamedPipeClientStream wake = new NamedPipeClientStream(".", PipeName))
                {
                    wake.Connect(100);
                }
            }
            catch (Exception ex)
            {
                Log.LogDebug0("Explorer pipe listener not woken: " + ex.Message);
            }
            _listenerThread = null;
        }

        #endregion
    }
}
