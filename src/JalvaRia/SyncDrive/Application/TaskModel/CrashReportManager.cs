/*
 * Writes a crash report file for an exception, and deletes the previous report when initialized.
 * Initialize must run first: it takes CrashReportPath from PathManager and removes any file
 * already at that path. CreateCrashReport appends sections in order: assembly, environment and
 * process memory details, then the exception's stack trace and text, then the status output of the
 * application, domain and infrastructure directors. Failures while writing or closing the report
 * are swallowed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Threading;

using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;

namespace JalvaRia.SyncDrive.Application.TaskModel
{
    public class CrashReportManager : IFeatureManager, IDisposable
    {
        #region Properties

        /// <summary>
        /// CrashReportPath
        /// </summary>
        public string CrashReportPath { get; private set; }

        #endregion

        #region Primary entry points

        public string Title
        {
            get { return "CrashReportManager"; }
        }

        /// <summary>
        /// Initialize
        /// </summary>
        /// <param name="observable"></param>
        /// <param name="observer"></param>
        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
            // The path must be set first, since RemoveOldCrashReport reads it. Clearing the old
            // file means a report holds only crashes since the last Initialize.
            CrashReportPath = PathManager.GetCrashReportPath();

            // Remove Old Crash Reports
            RemoveOldCrashReport();
        }

        /// <summary>
        /// Dispose of resources
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Status query
        /// </summary>
        /// <param name="writer"></param>
        public void StatusQuery(TextWriter writer)
        {
            writer.WriteLine("CrashReportPath = " + CrashReportPath);
        }

        #endregion

        #region Private Support Functions

        /// <summary>
        /// CreateCrashReport
        /// </summary>
        /// <param name="ex"></param>
        public void CreateCrashReport(Exception ex)
        {
            // Declared outside the try so the finally block can close whatever was opened.
            StreamWriter sw = null;
            // A ThreadAbortException returns before the file is opened, so no report is written
            // for it.
            try
            {
                // Check if we're swallowing nested exceptions
                if (ex is System.Threading.ThreadAbortException)
                    return;

                // OPEN CRASH REPORT
                sw = new StreamWriter(CrashReportPath, true);

                // SUMMARY + ENVIRONMENT
                DumpEnvDetails(sw);

                // STACK TRACE
                sw.WriteLine("===================================================================");
                sw.WriteLine("STACK TRACE");
                sw.WriteLine(ex.StackTrace.ToString());

                // EXCEPTION
                sw.WriteLine("===================================================================");
                sw.WriteLine("EXCEPTION ");
                sw.WriteLine(ex.ToString());
                // The first inner exception is written again on its own after the full exception
                // text.
                if (null != ex.InnerException)
                    sw.WriteLine(ex.InnerException.ToString());

                // STATUS
                DumpStatus(sw);
            }
            catch (Exception)
            {
                // Eat it if we can't write to log-file
            }
            finally
            {
                // CLOSE CRASH REPORT, with what was written before any failure; a failed close is eaten too
                try
                {
                    // Closing flushes the appended text. sw stays null when the StreamWriter
                    // constructor failed, for example when the folder does not exist.
                    if (null != sw) sw.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        #endregion

        #region Private Helper Functions
        /// <summary>
        /// RemoveOldCrashReport
        /// </summary>
        private void RemoveOldCrashReport()
        {
            try
            {
                FileInfo fi = new FileInfo(CrashReportPath);
                // A directory at the crash path is left alone, and any failure to delete is
                // swallowed so Initialize still completes.
                if (fi.Exists && (fi.Attributes & FileAttributes.Directory) != FileAttributes.Directory)
                    fi.Delete();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// DumpEnvDetails
        /// </summary>
        /// <param name="sw"></param>
        private void DumpEnvDetails(StreamWriter sw)
        {
            sw.WriteLine("===================================================================");
            sw.WriteLine("SUMMARY");
            // GetEntryAssembly returns null when the process was not started from a managed
            // executable, so the executing assembly is used instead.
            object[] productAttributes = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            // An assembly with no product attribute gives an empty product name.
            sw.WriteLine("Product Name:              " + (productAttributes.Length == 0 ? "" : ((AssemblyProductAttribute)productAttributes[0]).Product));
            sw.WriteLine("Product Version:           " + (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString());
            sw.WriteLine("Assembly Name:             " + (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName());
            // Date and time are local and formatted by the current culture.
            sw.WriteLine("Date & Time Now:           " + DateTime.Now.ToShortDateString() + " - " + DateTime.Now.ToShortTimeString());
            sw.WriteLine("Thread Name:               " + (Thread.CurrentThread.Name != null ? Thread.CurrentThread.Name : "<null>"));
            sw.WriteLine("===================================================================");
            sw.WriteLine("ENVIRONMENT");
            sw.WriteLine("Command-line:              " + Environment.CommandLine);
            sw.WriteLine("CurrentDirectory:          " + Environment.CurrentDirectory);
            sw.WriteLine("HasShutdownStarted:        " + Environment.HasShutdownStarted.ToString());
            sw.WriteLine("OSVersion:                 " + Environment.OSVersion.ToString());
            sw.WriteLine("ProcessorCount:            " + Environment.ProcessorCount.ToString());
            sw.WriteLine("SystemDirectory:           " + Environment.SystemDirectory);
            sw.WriteLine("Version:                   " + Environment.Version);
            sw.WriteLine("===================================================================");
            sw.WriteLine("PROCESS");
            // "N" formatting adds group separators and two decimals. For example, 1234567 bytes
            // prints as "1,234,567.00" under an en-US culture.
            sw.WriteLine("WorkingSet64:              " + Process.GetCurrentProcess().WorkingSet64.ToString("N"));
            sw.WriteLine("VirtualMemorySize64:       " + Process.GetCurrentProcess().VirtualMemorySize64.ToString("N"));
            sw.WriteLine("PrivateMemorySize64:       " + Process.GetCurrentProcess().PrivateMemorySize64.ToString("N"));
            sw.WriteLine("PeakWorkingSet64:          " + Process.GetCurrentProcess().PeakWorkingSet64.ToString("N"));
            sw.WriteLine("PagedSystemMemorySize64:   " + Process.GetCurrentProcess().PagedSystemMemorySize64.ToString("N"));
            sw.WriteLine("PagedMemorySize64:         " + Process.GetCurrentProcess().PagedMemorySize64.ToString("N"));
            sw.WriteLine("NonpagedSystemMemorySize64:" + Process.GetCurrentProcess().NonpagedSystemMemorySize64.ToString("N"));
        }

        /// <summary>
        /// DumpStatus
        /// </summary>
        /// <param name="sw"></param>
        private void DumpStatus(StreamWriter sw)
        {
            sw.WriteLine("===================================================================");
            sw.WriteLine("STATUS");
            // Status sections come last. If a director's query throws, the catch ends the report
            // there; earlier sections are kept because the finally block still closes the file.
            ApplicationDirector.GetCurrent().StatusQuery(sw);
            DomainDirector.GetCurrent().StatusQuery(sw);
            InfrastructureDirector.GetCurrent().StatusQuery(sw);
        }

        #endregion
    }
}
