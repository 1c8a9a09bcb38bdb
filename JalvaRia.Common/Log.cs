using System;

namespace JalvaRia.Common
{
    /// <summary>
    /// Process-wide facade over the <see cref="ILogging"/> sink. Every call is a no-op while no sink is set.
    /// </summary>
    public static class Log
    {
        #region Fields

        private static volatile ILogging _logging;

        #endregion

        #region Properties

        /// <summary>
        /// The sink all log calls are forwarded to.
        /// </summary>
        public static ILogging Logging
        {
            get { return _logging; }
            set { _logging = value; }
        }

        public static string PipeName
        {
            set { ILogging l = _logging; if (l != null) l.PipeName = value; }
        }

        public static bool LogToFile
        {
            set { ILogging l = _logging; if (l != null) l.LogToFile = value; }
        }

        public static bool LogToPipe
        {
            set { ILogging l = _logging; if (l != null) l.LogToPipe = value; }
        }

        public static int LogLevel
        {
            set { ILogging l = _logging; if (l != null) l.LogLevel = value; }
        }

        #endregion

        #region Methods

        public static void PeriodicFlush(object stateinfo)
        {
            ILogging l = _logging; if (l != null) l.PeriodicFlush(stateinfo);
        }

        public static void LogFatal(string sText)
        {
            ILogging l = _logging; if (l != null) l.LogFatal(sText);
        }

        public static void LogError(string sText)
        {
            ILogging l = _logging; if (l != null) l.LogError(sText);
        }

        public static void LogError(string sText, Exception e)
        {
            ILogging l = _logging; if (l != null) l.LogError(sText, e);
        }

        public static void LogError(Exception e)
        {
            ILogging l = _logging; if (l != null) l.LogError(e);
        }

        public static void LogWarning(string sText)
        {
            ILogging l = _logging; if (l != null) l.LogWarning(sText);
        }

        public static void LogInformation(string sText)
        {
            ILogging l = _logging; if (l != null) l.LogInformation(sText);
        }

        public static void LogDebug0(string sText)
        {
            ILogging l = _logging; if (l != null) l.LogDebug0(sText);
        }

        public static void LogDebug1(string sText)
        {
            ILogging l = _logging; if (l != null) l.LogDebug1(sText);
        }

        public static void LogDebug2(string sText)
        {
            ILogging l = _logging; if (l != null) l.LogDebug2(sText);
        }

        #endregion
    }
}
