/*
 * Buffers work items, each pairing an object with an ExecuteMessage delegate, in a synchronized
 * queue and runs them later on whichever thread calls EmptyBuffer. Every instance locks the same
 * static _bufferLock, so adds and drains across all providers are serialized against each other.
 * AddToBuffer refuses new items once the queue grows past the limit and logs that once per
 * overflow episode. Dispose signals and then closes the wait handle.
 */
using System;
using System.Threading;
using System.Collections;
using System.Diagnostics;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Infrastructure.DataModel.Sqlite
{
    public class DBQueueProvider : IDBQueueProvider, IDisposable
    {
        private Thread _runningThread;
        private Queue _bufferQueue;
        private AutoResetEvent _signalNewObject;
        private bool _stop;

        /// <summary>
        /// Defaults to no practical limit. The limit constructors must pass a positive value or the
        /// debug assertion in init fires.
        /// </summary>
        private int _queueLimit = int.MaxValue;
        /// <summary>
        /// A 0 or 1 flag swapped atomically. It is set to 1 at the first dropped item so the error
        /// is logged only once, and cleared on the next successful enqueue.
        /// </summary>
        private int _dropMessages = 0;

        /// <summary>
        /// Static, so one lock is shared by every provider instance rather than one per queue.
        /// </summary>
        public static object _bufferLock = new object();

        public DBQueueProvider()
        {
            init();
        }

        public DBQueueProvider(string name)
        {
            init();
        }

        public DBQueueProvider(string name, int queueLimit)
        {
            _queueLimit = queueLimit;
            init();
        }

        public DBQueueProvider(int queueLimit)
        {
            _queueLimit = queueLimit;
            init();
        }

        private void init()
        {
            Debug.Assert(_queueLimit > 0, "The MessageLoop's internal queue must have a positive queue limit!");

            _stop = false;
            _bufferQueue = Queue.Synchronized(new Queue());
            _signalNewObject = new AutoResetEvent(false);
        }

        /// <summary>
        /// The lock keeps the count consistent with concurrent AddToBuffer and EmptyBuffer calls.
        /// </summary>
        public bool IsBufferEmpty()
        {
            bool bIsBufferEmpty = true;
            lock (_bufferLock)
                bIsBufferEmpty = (_bufferQueue.Count == 0);

            return bIsBufferEmpty;
        }

        public void AddToBuffer(object obj, ExecuteMessage executionDelegate)
        {
            lock (_bufferLock)
            {
                try
                {
                    //перед добавлением проверяем queueLimit, если лимит превышен - начинаем выбрасывать сообщения
                    if (_bufferQueue.Count > _queueLimit)
                    {
                        // Only the caller that flips the flag from 0 to 1 logs. Because the test
                        // is Count greater than the limit, a limit of 3 still accepts a fourth
                        // item when three are queued and starts dropping from the fifth.
                        if (Interlocked.CompareExchange(ref _dropMessages, 1, 0) == 0)
                            Log.LogError(string.Format("The MessageLoop  has reached its internal queue limit of  messages and has started dropping new messages."));
                    }
                    else
                    {
                        Interlocked.Exchange(ref _dropMessages, 0);
                        _bufferQueue.Enqueue(new BufferElement(obj, executionDelegate));
                        // Wakes one waiter on the auto-reset event. Exceptions while enqueuing are
                        // logged and swallowed, so the caller never sees them.
                        _signalNewObject.Set();
                    }
                }
                catch (Exception e)
                {
                    Log.LogError(string.Format(
                        "An exception occurred in MessageLoop.AddToBuffer", e));
                }
            }
        }

        /// <summary>
        /// Runs each buffered delegate in FIFO order on the calling thread while holding the shared
        /// lock, so other threads block on adds until the drain ends. If a delegate throws, the
        /// loop stops and the exception is rethrown. The failing element has already been dequeued,
        /// and the rest stay queued.
        /// </summary>
        public void EmptyBuffer()
        {
            lock (_bufferLock)
            {
                try
                {
                    while (_bufferQueue.Count > 0)
                    {
                        Log.LogDebug0("DBQueueProvider.EmptyBuffer: _bufferQueue.Count = " + _bufferQueue.Count.ToString());
                        ((BufferElement)_bufferQueue.Dequeue()).Execute();
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(string.Format(
                        "An exception occurred in MessageLoop.EmptyBuffer: {0}", e.Message));
                    throw;
                }
            }
        }
        #region IDisposable Members

        ~DBQueueProvider()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }

        public void Dispose()
        {
            // Take yourself off the Finalization queue
            // to prevent finalization code for this object
            // from executing a second time.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing. The finalizer path, with disposing
        /// false, only marks the instance disposed and leaves the event handle alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // If you need thread safety, use a lock around these  
            // operations, as well as in your methods that use the resource. 
            if (!disposed)
                if (disposing)
                    try
                    {
                        _stop = true;
                        _signalNewObject.Set();
                        _signalNewObject.Close();
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(string.Format("An exception occurred in MessageLoop.AddToBuffer: {0}", e.Message));
                        throw;
                    }
            // Indicate that the instance has been disposed.
            disposed = true;
        }

        private bool disposed = false;

        #endregion

        /// <summary>
        /// The element that is stored in the buffer
        /// </summary>
        private class BufferElement
        {
            private object innerObject;
            private ExecuteMessage executionDelegate;

            public BufferElement(object innerObject, ExecuteMessage executionDelegate)
            {
                this.innerObject = innerObject;
                this.executionDelegate = executionDelegate;
            }

            /// <summary>
            /// Pass the received message to the delegate
            /// </summary>
            public void Execute()
            {
                // Runs synchronously on the thread that called EmptyBuffer, handing the stored
                // object to the stored delegate.
                executionDelegate.Invoke(innerObject);
            }
        }
    }
}
