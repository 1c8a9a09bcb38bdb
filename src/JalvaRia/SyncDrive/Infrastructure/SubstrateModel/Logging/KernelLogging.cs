/*
 * A minimal ILogging that sends every call to the debugger output as "SyncDrive:" plus the method
 * name, "->" and the text, with no file, pipe, level filter or thread name. Because
 * Debug.WriteLine calls compile away when DEBUG is not defined, a release build emits nothing. Its
 * settings are constants: setters are ignored, LogLevel reads 0, and LogToFile and LogToPipe read
 * false.
 */
using System;
using JalvaRia.Common;
using System.Diagnostics;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.Logging
{
    public class KernelLogging : ILogging
    {
        #region ILogging Members

        public void LogFatal(string sText)
        {
            Debug.WriteLine("SyncDrive:LogFatal->" + sText);
        }

        public void LogFatal(string sText, Exception e)
        {
            // Only e.Message is written, not the stack trace or inner exceptions, and e must not
            // be null.
            Debug.WriteLine("SyncDrive:LogFatal->" + sText + " " + e.Message);
        }

        public void LogFatal(Exception e)
        {
            Debug.WriteLine("SyncDrive:LogFatal->" + e.Message);
        }

        public void LogError(string sText)
        {
            Debug.WriteLine("SyncDrive:LogError->" + sText);
        }

        public void LogError(string sText, Exception e)
        {
            Debug.WriteLine("SyncDrive:LogError->" + sText + " " + e.Message);
        }

        public void LogError(Exception e)
        {
            Debug.WriteLine("SyncDrive:LogError->" + e.Message);
        }

        public void LogWarning(string sText)
        {
            Debug.WriteLine("SyncDrive:LogWarning->" + sText);
        }

        public void LogInformation(string sText)
        {
            Debug.WriteLine("SyncDrive:LogInformation->" + sText);
        }

        public void LogDebug0(string sText)
        {
            Debug.WriteLine("SyncDrive:LogDebug0->" + sText);
        }


        public void LogDebug1(string sText)
        {
            Debug.WriteLine("SyncDrive:LogDebug1->" + sText);
        }


        public void LogDebug2(string sText)
        {
            Debug.WriteLine("SyncDrive:LogDebug2->" + sText);
        }

        public string PipeName
        {
            get { return ""; }
            set {  }
        }

        /// <summary>
        /// Does nothing, since this logger buffers nothing.
        /// </summary>
        public void PeriodicFlush(Object stateinfo)
        {}

        public bool LogToFile
        {
           get{ return false;}
           set { }
        }

        public bool LogToPipe
        {
           get{ return false;}
           set { }
        }

        public int LogLevel
        {
           get{ return 0;}
           set { }
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // No resources are held, so disposing only writes a final debug line and the object
            // stays usable afterwards.
            LogDebug0("Logging disposed.");
        }

        #endregion
    }
}
