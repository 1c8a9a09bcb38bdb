/*
 * Turns command-line arguments into settings, and replays the saved arguments once a user has
 * logged in. ParseCommandLine walks the arguments in order. A config or opco switch arms a flag,
 * and the next argument that is not a switch becomes that setting's value.
 * ProcessCommandLinePostLogin acts only after a caller has set Args and PostLogInProcessing. It
 * passes Args to ApplicationUtilities.DragAndDropFiles, then clears both so the arguments are
 * handled once. StatusQuery writes the parsed state to a writer.
 */
using System;
using System.Collections.Generic;
using System.IO;

using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Application.TaskModel
{
    public class CommandLineManager : IFeatureManager, IDisposable
    {
        // Events used in notification.
        private const uint DevModeEvent                     = 0x00000001; // 1
        private const uint ConfigFileEvent                  = 0x00000002; // 2
        private const uint OpCoEvent                        = 0x00000003; // 3
        private const uint OtherArgEvent                    = 0x00000004; // 4

        // Observers for issuing receipt notifications.
        private IObserver<IFeatureEvent> _observer;

        public bool DevelopmentMode { get; private set; }
        public string OpCo { get; private set; }
        public string Config { get; private set; }
        /// <summary>
        /// Set by callers, not by ParseCommandLine, whose parameter of the same name hides this
        /// property.
        /// </summary>
        public string[] Args { get; set; }
        public bool PostLogInProcessing { get; set; }

        #region Primary entry points
        public string Title
        {
            get { return "CommandLineManager"; }
        }

        /// <summary>
        /// Initialize
        /// </summary>
        /// <param name="observable"></param>
        /// <param name="observer"></param>
        public void Initialize (IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
            // Assign Observer
            _observer = observer;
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
            writer.WriteLine(Title);
            writer.WriteLine("List of Arguments:");
            if (Args != null)
                foreach (string s in Args) writer.WriteLine(s);
            writer.WriteLine("DevelopmentMode = " + DevelopmentMode.ToString());
            writer.WriteLine("OpCo = " + (OpCo == null ? "<NULL>" : OpCo));
            writer.WriteLine("Config = " + (Config == null ? "<NULL>" : Config));
        }

        /// <summary>
        /// ParseCommandLine
        /// </summary>
        /// <param name="Args"></param>
        public void ParseCommandLine(string[] Args)
        {
            // At most one flag is armed at a time, since each switch clears the other. Each flag
            // waits for the value argument that follows its switch.
            bool OpCoArg = false;
            bool ConfigArg = false;

            // Parse Command-Line
            foreach (string arg in Args)
            {
                // Parse Command-Line Argument
                string lcarg = arg.Replace("/", "").Replace("-", "").Trim().ToLower();

                // Every '/' and '-' is stripped, not only leading ones, so "/Config", "--config"
                // and "CONFIG" all match the config case.
                switch (lcarg)
                {
                    case "development":
                        DevelopmentMode = true;
                        break;
                    case "config":
                        ConfigArg = true;
                        OpCoArg = false;
                        break;
                    case "opco":
                        ConfigArg = false;
                        OpCoArg = true;
                        break;
                    // Other arguments are ignored unless a switch is waiting. For example,
                    // ["/config", "/development", "a.xml"] still gives Config "a.xml", because
                    // development leaves the flag armed.
                    default:
                        // Set-flags on Other Command-Line Arguments
                        if (ConfigArg)
                        {
                            // Config File Initialization-flag: the path as given, not the switch form
                            ConfigArg = false;
                            Config = arg.Trim();
                        }
                        else if (OpCoArg)
                        {
                            // OpCo Initialization-flag
                            OpCoArg = false;
                            // OpCo keeps the stripped, lower-case form: "/opco" followed by "AB-C"
                            // gives "abc".
                            OpCo = lcarg;
                        }
                        break;
                }
            } // For Each
        }

        public void ProcessCommandLinePostLogin()
        {
            if (PostLogInProcessing)
            {
                ApplicationUtilities.DragAndDropFiles(Args);
                PostLogInProcessing = false;

                // Clearing Args and the flag makes further calls do nothing until both are set
                // again.
                Args = null;
            }
        }
        #endregion
    }
}
