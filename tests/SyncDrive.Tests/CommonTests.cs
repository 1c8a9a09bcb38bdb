using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.Logging;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.Logging.PipeLogging;
using Xunit;

namespace SyncDrive.Tests
{
    /// <summary>
    /// The shared layer: the log facade and the layer directors.
    /// </summary>
    public class CommonTests
    {
        [Fact]
        public void LogFacadeWritesThroughDefaultLoggingToTheLogFile()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            ILogging previous = Log.Logging;
            Log.Logging = null;
            Log.LogInformation("dropped while no sink is set");
            using (DefaultLogging logging = new DefaultLogging(path))
            {
                Log.Logging = logging;
                Log.LogInformation("reached the file");
                Log.Logging = previous;
            }
            string text;
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                text = reader.ReadToEnd();
            }
            Assert.Contains("reached the file", text);
            Assert.DoesNotContain("dropped", text);
        }

        [Fact]
        public void APipeWriteThatThrowsLeavesTheLogToTheOthers()
        {
            // At shutdown the engine's threads are aborted while they log, most often in the pipe write
            using (PipeLogging logging = new PipeLogging())
            {
                logging.LogToPipe = true;
                logging.LogToFile = false;
                logging.Pipe._Events = null; // the write's own fallback throws
                logging.LogInformation("this write throws");
                AssertAnotherThreadLogs(logging);
            }
        }

        [Fact]
        public void APeriodicFlushThatThrowsLeavesTheLogToTheOthers()
        {
            using (PipeLogging logging = new PipeLogging())
            using (new NamedPipeServerStream(logging.PipeName, PipeDirection.In))
            {
                logging.Pipe._Events = null; // the flush connects to the viewer, then its own loop throws
                logging.PeriodicFlush(null);
                AssertAnotherThreadLogs(logging);
            }
        }

        [Fact]
        public void LayerDirectorHandsEachCallToEveryFeatureManager()
        {
            List<string> calls = new List<string>();
            Director director = new Director(calls, "a", "b");
            StringWriter writer = new StringWriter();
#pragma warning disable 612
            director.Initialize(null, null);
            director.StatusQuery(writer);
            director.Dispose();
#pragma warning restore 612
            Assert.Equal(new[] { "init a", "init b", "status a", "status b", "dispose b", "dispose a" }, calls);
            Assert.Contains("[Test/a]", writer.ToString());
        }

        /// <summary>
        /// Another thread's log call ends at once (the pipe logger's buffer given back first).
        /// </summary>
        private static void AssertAnotherThreadLogs(PipeLogging logging)
        {
            logging.Pipe._Events = new List<CPipeLogEvent>();
            Thread other = new Thread(() => logging.LogInformation("another thread")) { IsBackground = true };
            other.Start();
            Assert.True(other.Join(5000), "a log call still waits for the mutex");
        }

        private class PipeLogging : DefaultLogging
        {
            public PipeLogging()
                : base(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log"))
            {
                PipeName = "SyncDrive.Tests-" + Guid.NewGuid().ToString("N");
            }

            public PipeLogger Pipe
            {
                get { return _pipeLogger; }
            }
        }

        private class Director : LayerDirectorBase
        {
            public Director(List<string> calls, params string[] names)
            {
                foreach (string name in names)
                {
                    FeatureManagers.Add(new Manager(calls, name));
                }
            }

            public override string Title
            {
                get { return "Test"; }
            }
        }

        private class Manager : IFeatureManager
        {
            private readonly List<string> _calls;

            public Manager(List<string> calls, string title)
            {
                _calls = calls;
                Title = title;
            }

            public string Title { get; private set; }

            public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
            {
                _calls.Add("init " + Title);
            }

            public void StatusQuery(TextWriter writer)
            {
                _calls.Add("status " + Title);
            }

            public void Dispose()
            {
                _calls.Add("dispose " + Title);
            }
        }
    }
}
