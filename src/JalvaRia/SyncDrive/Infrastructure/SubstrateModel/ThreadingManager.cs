using System;
using System.Diagnostics;
using System.Threading;
using JalvaRia.Common;
using System.IO;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel
{
    public class ThreadingManager : IFeatureManager, IDisposable
    {
        #region IFeatureManager Members

        /// <summary>
        /// Threading Manager Title
        /// </summary>
        public string Title
        {
            get { return "ThreadingManager"; }
        }

        /// <summary>
        /// Initialize the ThreadManager.
        /// </summary>
        /// <param name="observable">Subject of observerver pattern</param>
        /// <param name="observer">Observer of observerver pattern</param>
        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
        }

        /// <summary>
        /// Output to the provided stream the status of this manager
        /// </summary>
        /// <param name="writer">Where to write the status to</param>
        public void StatusQuery(TextWriter writer)
        {
            // do nothing
        }

        /// <summary>
        /// Shutdown the Threading Manager
        /// </summary>
        public void Dispose()
        {
        }

        #endregion

        /// <summary>
        /// Releases the mutex to set 'One Instance' of App to be running at a time
        /// </summary>
        /// <see cref="ProcessAlreadyRunning"/>
        public void ReleaseMutex()
        {
            if (_appRunningMutex != null)
            {
                if (_appRunningMutexOwned)
                {
                    _appRunningMutex.ReleaseMutex();
                }
                _appRunningMutex = null;
            }
        }

        /// <summary>
        /// Mutex for One instance of the App
        /// </summary>
        private Mutex _appRunningMutex = null;

        /// <summary>
        /// Whether this instance owns the mutex: only when it created it
        /// </summary>
        private bool _appRunningMutexOwned = false;

        /// <summary>
        /// Loopback port held by the running instance where named mutexes are per process (Mono)
        /// </summary>
        private const int AppRunningPort = 47631;

        private TcpListener _appRunningPort = null;

        /// <summary>
        /// Method to check whether the Sync Drive application is running already
        /// </summary>
        /// <returns>if app is already running</returns>
        public bool ProcessAlreadyRunning()
        {
            bool mutexCreated = false;

            if (!OSDetails.IsWindows)
            {
                // Named mutexes and process names do not reach across processes under Mono: a loopback port held
                // for the life of the process stands in for the mutex, and only a live process can hold it.
                try
                {
                    _appRunningPort = new TcpListener(IPAddress.Loopback, AppRunningPort);
                    _appRunningPort.Start();
                }
                catch (SocketException)
                {
                    return true;
                }
            }

            // first check if the mutex exists
            _appRunningMutex = new Mutex(true, "Jalvaria.SyncDrive.AppRunningMutex", out mutexCreated);
            _appRunningMutexOwned = mutexCreated;

            if (true == mutexCreated)
            {
                // We have got it. we are now running for the first time
                // Lets just make sure that we really only one instance of our app running
                Process currentProcess = Process.GetCurrentProcess();
                Process[] allProcesses = Process.GetProcessesByName(currentProcess.ProcessName);
                foreach (Process anotherProcess in allProcesses)
                {
                    if (anotherProcess.Id == currentProcess.Id)
                        continue;               // Good - the ourself

                    // If we are here, someone is pressing F5 repeatedly.
                    // we have obtained a mutex handle but there is another process of SDrive active
                    // kill that process
                    try
                    {
                        if (anotherProcess.MainModule.FileName == currentProcess.MainModule.FileName)
                        {
                            anotherProcess.Kill();
                        }
                    }
                    catch (Exception exc)
                    {
                        // another user's process, or one that has just exited: not ours to kill
                        Log.LogDebug0("ProcessAlreadyRunning: Exception reading module filename: " + exc.Message);
                    }
                }

                // Good. This is the one. continue at peace
                return false;
            }
            else
            {
                // we have failed to create the mutex - someone must be holding it.
                // Don't take it at first glimpse. 
                // Check if the mutex owner is  a Sync Drive process
                Process currentProcess = Process.GetCurrentProcess();
                Process[] allProcesses = Process.GetProcessesByName(currentProcess.ProcessName);
                foreach (Process anotherProcess in allProcesses)
                {
                    try
                    {
                        // don't be fooled by yourself !!!
                        if (anotherProcess.Id == currentProcess.Id)
                            continue;
                        else
                        {
                            // self process check ok. Now see if the owner is app instance
                            try
                            {
                                if (anotherProcess.MainModule.FileName == currentProcess.MainModule.FileName)
                                {
                                    // only one mutex - so the process obtaining that must be SD instance
                                    Log.LogDebug0("ProcessAlreadyRunning returning TRUE.");
                                    return true;
                                }
                            }
                            catch (Exception exc)
                            {
                                Log.LogDebug0("ProcessAlreadyRunning: Exception reading module filename: " + exc.Message);
                                Log.LogDebug0("ProcessAlreadyRunning: Assume the worst return true");
                                return true;
                                
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        Log.LogDebug0("ProcessAlreadyRunning: Exception reading Process ID: " + exc.Message);
                        Log.LogDebug0("ProcessAlreadyRunning: Assume the worst return true");
                        return true;
                    }
                }
                // we havent found a owner of mutex - must be dead process.
                return false;
            }
        }

        /// <summary>
        /// Set the name of the current thread
        /// </summary>
        /// <param name="threadName">Given name of the thread</param>
        public void SetThreadName(string threadName)
        {
            if (Thread.CurrentThread.Name == null)
            {
                Thread.CurrentThread.Name = threadName;
            }
        }

        /// <summary>
        /// Sets the culture to display the resource strings in.
        /// </summary>
        /// <param name="culture">Given culture to set</param>
        public void SetCulture(string culture)
        {
            if (!String.IsNullOrEmpty(culture))
            {
                // if valid get it
                CultureInfo ci = new CultureInfo(culture);

                // set it on the current thread
                Thread.CurrentThread.CurrentUICulture = ci;
            }
        }

        public Thread CreateThread()
        {
            return null;
        }
    }
}
