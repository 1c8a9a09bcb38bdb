using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SyncDrive.Tests
{
    /// <summary>
    /// One STA thread running a message loop, as the program's main thread does; tests hand it their
    /// form code and wait a bounded time for the answer, so a dialog left open fails the test
    /// instead of blocking the run.
    /// </summary>
    internal static class UiThread
    {
        #region Fields

        /// <summary>
        /// The longest a test waits for the UI thread or for a condition, in milliseconds.
        /// </summary>
        public const int Timeout = 20000;

        private static readonly Control _marshal;

        private static readonly List<Exception> _errors = new List<Exception>();

        #endregion

        #region Construction

        static UiThread()
        {
            ManualResetEvent ready = new ManualResetEvent(false);
            Control marshal = null;
            Thread thread = new Thread(delegate ()
            {
                marshal = new Control();
                IntPtr handle = marshal.Handle;
                System.Windows.Forms.Application.ThreadException += (sender, e) => { lock (_errors) { _errors.Add(e.Exception); } };
                ready.Set();
                System.Windows.Forms.Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Name = "UI";
            thread.Start();
            Assert.True(ready.WaitOne(Timeout), "the UI thread did not start");
            _marshal = marshal;
        }

        #endregion

        #region Public interfaces

        /// <summary>
        /// Runs the function on the UI thread and returns its result; its exception is thrown here.
        /// </summary>
        public static T Run<T>(Func<T> function)
        {
            return End<T>(Begin(function));
        }

        /// <summary>
        /// Waits for a call queued by Begin and returns its result; its exception is thrown here.
        /// </summary>
        public static T End<T>(IAsyncResult pending)
        {
            Assert.True(pending.AsyncWaitHandle.WaitOne(Timeout), "the call on the UI thread did not end");
            return (T)_marshal.EndInvoke(pending);
        }

        /// <summary>
        /// Runs the action on the UI thread and waits for it.
        /// </summary>
        public static void Run(Action action)
        {
            Run<object>(delegate { action(); return null; });
        }

        /// <summary>
        /// Queues the function on the UI thread without waiting, for calls that open a modal dialog.
        /// </summary>
        public static IAsyncResult Begin<T>(Func<T> function)
        {
            return _marshal.BeginInvoke(function);
        }

        /// <summary>
        /// Waits until the condition, checked on the UI thread, holds.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what)
        {
            DateTime end = DateTime.Now.AddMilliseconds(Timeout);
            while (!Run(condition))
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// The exceptions the UI thread's message loop caught since the last call.
        /// </summary>
        public static List<Exception> TakeErrors()
        {
            lock (_errors)
            {
                List<Exception> errors = new List<Exception>(_errors);
                _errors.Clear();
                return errors;
            }
        }

        /// <summary>
        /// A designer field of a form (its controls and components are private).
        /// </summary>
        public static T Field<T>(object form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(form);
        }

        #endregion
    }
}
