using System;

namespace JalvaRia.Common
{
    /// <summary>
    /// A sink for the program's log lines, implemented by the infrastructure layer.
    /// </summary>
    public interface ILogging : IDisposable
    {
        #region ILogging Members

        void LogFatal(string sText);
        void LogFatal(string sText, Exception e);
        void LogFatal(Exception e);
        void LogError(string sText);
        void LogError(string sText, Exception e);
        void LogError(Exception e);
        void LogWarning(string sText);
        void LogInformation(string sText);
        void LogDebug0(string sText);
        void LogDebug1(string sText);
        void LogDebug2(string sText);
        string PipeName { get; set; }
        void PeriodicFlush(Object stateinfo);
        bool LogToFile { get; set; }
        bool LogToPipe { get; set; }
        int LogLevel { get; set; }

        #endregion
    }
}
