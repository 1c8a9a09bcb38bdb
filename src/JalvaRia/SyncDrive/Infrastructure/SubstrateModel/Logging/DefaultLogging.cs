using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Threading;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.Logging.PipeLogging;


namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.Logging
{
    public class DefaultLogging : ILogging
    {

        #region Pipe Logging
        public const string PIPE_NAME = "SDC";
        #endregion

        #region File Logging
        /// <summary>
        /// Currently 512K
        /// </summary>
        public const long MAX_FILE_SIZE = 1024*512;
        #endregion

        #region File fields

        /// <summary>
        ///  Read or Write to File Mutex
        /// </summary>
        private Mutex _mutex;

        /// <summary>
        ///  Interval Flush timer object.
        /// </summary>
        private Timer _timer;

        /// <summary>
        /// Current Log Trace to File Flag
        /// </summary>
        private bool _LogToFile;
        /// <summary>
        /// Current Log Trace to Pipe Flag
        /// </summary>
        private bool _LogToPipe;

        /// <summary>
        /// Verbosity level, events below this level will not get logged
        /// </summary>
        private int _LogLevel;

        /// <summary>
        /// Holds the Log File
        /// </summary>
        private FileStream _File;
        /// <summary>
        /// Holds the stream writer
        /// </summary>
        private StreamWriter _Stream;
        #endregion

        #region File ctor/dtor

        public const string LOG_FILE_NAME = "JalvaRiaSC.log";

        private Thread _periodicFlushThread = null;

        public DefaultLogging(string path)
        {
			LogPath = path;
            _mutex = new Mutex();
            _timer = new Timer(new TimerCallback(PeriodicFlush), //callback
                               null, //any object information passed to the callback
                               0, //time to wait befor callback
                               5000); //re-occuring time period 
            LogToFile = true;
        }
        #endregion

        #region Pipe Fields

        protected PipeLogger _pipeLogger;

        #endregion

        #region FileProperties

        /// <summary>
        /// Interval Flush timer object.
        /// </summary>
        /// <param name="stateinfo"></param>
        public void PeriodicFlush(Object stateinfo)
        {
            try
            {
                _periodicFlushThread = Thread.CurrentThread;

                if (_mutex.WaitOne(1000))
                {
                    if (_pipeLogger != null)
                    {
                        if (_pipeLogger.Connect(_pipeLogger.Name, _pipeLogger.Server))
                        {
                            _pipeLogger.Flush();
                        }
                    }

                    _mutex.ReleaseMutex();
                }
            }
            catch (Exception)
            {
                // a connect or flush that throws still lets the mutex go, or every later log call waits on it
                try { _mutex.ReleaseMutex(); }
                catch (Exception) { }
            }
        }
        #endregion

        #region Pipe Properties

        /// <summary>
        /// Pipe Named to be use to exist the TraceLog.exe
        /// The Default is the SyncDrive pipe and can be overriden.
        /// NOTE: You should not call PipeName if LogToPipe is set to false.
        /// </summary>
        public string PipeName
        {
            get 
            {
                if (_pipeLogger == null)
                    return "";
                return _pipeLogger.Name;
            }
            set
            {
                if (_pipeLogger != null)
                {
                    _pipeLogger.Disconnect();
                }

                //Anyway create TraceLog and try to connect
                _pipeLogger = new PipeLogger();
                _pipeLogger.Connect(value, ".");
            }
        }

        #endregion

        #region Common Props

        public bool LogToFile
        {
            get { return _LogToFile; }
            set { _LogToFile = value; }
        }

        public string LogPath { get; private set; }

        public bool LogToPipe
        {
            get { return _LogToPipe; }
            set { _LogToPipe = value; }
        }

        public int LogLevel
        {
            get { return _LogLevel; }
            set { _LogLevel = value; }
        }
        #endregion

        #region Log Methods
        public void LogFatal(string sText)
        {
            LogEvent(Severity.LOG_SEVERITY_ERROR, sText);
        }

        public void LogFatal(string sText, Exception e)
        {
            LogEvent(Severity.LOG_SEVERITY_ERROR, sText + "Exception:[" + ExceptionToString(e) + "]");
        }

        public void LogFatal(Exception e)
        {
            LogEvent(Severity.LOG_SEVERITY_ERROR, ExceptionToString(e));
        }

        public void LogError(string sText)
        {
            LogEvent(Severity.LOG_SEVERITY_ERROR, sText);
        }

        public void LogError(string sText, Exception e)
        {
            LogEvent(Severity.LOG_SEVERITY_ERROR, "\n>> Exception Stack:");
            LogEvent(Severity.LOG_SEVERITY_ERROR, sText + ExceptionToString(e));
            LogEvent(Severity.LOG_SEVERITY_ERROR, "\n>> End Exception Stack\n");
        }

        public void LogError(Exception e)
        {
            LogEvent(Severity.LOG_SEVERITY_ERROR, ExceptionToString(e));
        }

        internal string ExceptionToString(Exception e)
        {
            return WalkException(e);
        }

        internal string WalkException(Exception ex)
        {
            var sb = new StringBuilder();

            sb.Append("\n Message: " + ex.Message);
            sb.Append("\n Source: " + ex.Source);
            sb.Append("\n StackTrace: " + ex.StackTrace);

            if (ex.InnerException != null)
            {
                sb.Append(WalkException(ex.InnerException));
            }
            return sb.ToString();
        }

        public void LogWarning(string sText)
        {
            LogEvent(Severity.LOG_SEVERITY_WARNING, sText);
        }

        public void LogInformation(string sText)
        {
            LogEvent(Severity.LOG_SEVERITY_INFO, sText);
        }

        public void LogDebug0(string sText)
        {
            LogEvent(Severity.LOG_SEVERITY_DEBUG, sText);
        }

        public void LogDebug1(string sText)
        {
            LogEvent(Severity.LOG_SEVERITY_DEBUG1, sText);
        }

        public void LogDebug2(string sText)
        {
            LogEvent(Severity.LOG_SEVERITY_DEBUG2, sText);
        }

        #endregion

        #region Internal LogEvent
        protected void LogEventToFile(Severity eSeverity, string sText)
        {
            Boolean hasBeenRolledOver = false;
            //First check if File is too big and roll-over
            try
            {
                if (_File != null)
                {
                    if (_File.Length > MAX_FILE_SIZE)
                    {
                        hasBeenRolledOver = true;
                        //flush and close
                        _Stream.Flush();
                        _Stream.Close();
                        //flush and close
                        _File.Close();
                        _File = null;
                        // now delete..
                        FileInfo fi = new FileInfo(LogPath);
                        if (fi.Exists)
                        {
                            fi.Delete();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            if (_File == null)
            {
                try
                {
                    _File = File.Open(LogPath, FileMode.Append,
                            FileAccess.Write, FileShare.Read);

                    _Stream = new StreamWriter(_File);
                    if (hasBeenRolledOver == true)
                    {
                        _Stream.WriteLine(DateTime.Now.ToString() + "\tLogging commencing (truncated)");
                    }
                    else
                    {
                        _Stream.WriteLine(DateTime.Now.ToString() + "\tLogging commencing");
                    }

                }
                catch (Exception)
                {
                    
                }
            }

            //Then Write to file
            if (_File != null)
            {
                try
                {

                    if (_mutex.WaitOne())
                    {
                        string lineToWrite = DateTime.Now.ToString() + "\t" + eSeverity.ToString() + "\t" + sText;                      

                        _Stream.WriteLine(lineToWrite);
                        _Stream.Flush();
                        _mutex.ReleaseMutex();
                    }
                }
                catch (Exception)
                {
                    try { _mutex.ReleaseMutex(); }
                    catch (Exception) { } 
                }
            }
        }
        #endregion


        #region ILogging Members
        /// <summary>
        /// Log event
        /// All Log calls delegate to this function
        /// </summary>
        /// <param name="eSeverity"></param>
        /// <param name="sText"></param>
        public void LogEvent(Severity eSeverity, string sText)
        {
            #region Logging thread name
            //E5269016: add name of originating thread
            string threadName;
            if (! String.IsNullOrEmpty(Thread.CurrentThread.Name))
                threadName = Thread.CurrentThread.Name;
            else // fix for empty name, should not happen
                threadName = "SyncDriveThread";
            sText = threadName + ": " + sText;
            #endregion

            if (eSeverity >= (Severity)LogLevel)
            {
                #region Logging Output
                // only do stuff if verbosity level is sufficient
                if (_LogToFile)
                    LogEventToFile(eSeverity, sText);

                if (_LogToPipe)
                {
                    if (_pipeLogger != null)
                    {
                        // As for the file: a write that throws (an abort too) still lets the mutex go, or every later log call waits on it
                        try
                        {
                            if (this._mutex.WaitOne())
                            {
                                _pipeLogger.LogEvent(eSeverity, sText);
                                this._mutex.ReleaseMutex();
                            }
                        }
                        catch (Exception)
                        {
                            try { _mutex.ReleaseMutex(); }
                            catch (Exception) { }
                        }
                    }
                }
                #endregion

                // debug log always gets to the general log output
                Debug.WriteLine(eSeverity.ToString() + " " + sText);
            }
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            try
            {
                if (_pipeLogger != null)
                    _pipeLogger.Dispose();
                if (_timer != null)
                    _timer.Dispose();
                if (_Stream != null)
                    _Stream.Close();
                if (_periodicFlushThread != null)
                {
                    // per se do nothing 
                }
            }
            catch (Exception)
            {
                //do nothing
            }
        }

        #endregion
    }
}
