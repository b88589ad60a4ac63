using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace quamebex.FileWatcher.Queue
{
    /// <summary>
    /// Base for queues that collect events, wait for a quiet period and then run Dequeue on a
    /// worker thread.
    /// </summary>
    public abstract class GTAbstractQueue : IDisposable
    {
        /// <summary>
        /// Seconds left until the queue is drained; each enqueue resets it to DefaultDelay.
        /// </summary>
        protected int Delay = DefaultDelay;

        public static int DefaultDelay { get; set; } = 10;
        protected readonly ConcurrentQueue<GTFileEvent> FileEventQueue = new();
        protected GTMetaData DirObjs;
        protected bool IsInterrupted;
        protected static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        protected ManualResetEvent SignalEvent;
        protected string SyncLockFile;
        protected Thread WorkerThread;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            try
            {
                StopThread();
            }
            catch
            {
                // ignored
            }

            SignalEvent?.Dispose();
        }

        protected abstract bool Dequeue();

        protected void DoEnqueue(GTFileEvent fileEvent, string queueName)
        {
            try
            {
                using (File.Create(SyncLockFile))
                {
                    // The countdown is reset inside the using so the .syncLock file exists before
                    // the wait restarts; the reset happens only if the file could be created.
                    Interlocked.Exchange(ref Delay, DefaultDelay);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("{0} could not create syncLock {1}. \nError: {2}", queueName, SyncLockFile, ex);
            }

            FileEventQueue.Enqueue(fileEvent);
        }

        public abstract void Enqueue(GTFileEvent fileEvent);

        protected void DoWork()
        {
            // Counts down one second per loop; with DefaultDelay 10 the drain runs about 10 s
            // after the last event. When Dequeue stopped because a new event reset the delay, the
            // wait starts again.
            do
            {
                while (Delay > 0)
                {
                    Thread.Sleep(1000);
                    Interlocked.Decrement(ref Delay);
                }
            }
            while (!Dequeue());
        }

        protected void ReleaseThreadLock(int attempt)
        {
            // Up to 6000 retries that each sleep 10 ms, about one minute in all.
            if (attempt >= 6000) // Timeout of 1 minute
            {
                return;
            }

            try
            {
                // The attempt is never negative, so every attempt sleeps 10 ms first.
                if (attempt >= 0)
                {
                    Thread.Sleep(10);
                }

                // Set throws until the worker has created SignalEvent; the catch retries.
                if (!SignalEvent.WaitOne(0))
                {
                    SignalEvent.Set();
                }
            }
            catch
            {
                ReleaseThreadLock(attempt + 1);
            }
        }

        public abstract void StopThread();

        protected void WaitForEvent()
        {
            while (!IsInterrupted)
            {
                // One event serves every wait and is reset before the drain, so a signal sent while
                // Dequeue runs starts the next drain at once.
                SignalEvent ??= new ManualResetEvent(false);

                SignalEvent.WaitOne();
                SignalEvent.Reset();

                if (IsInterrupted)
                {
                    return;
                }

                DoWork();
            }

            Logger.Info("Queue is interrupted.");
        }

        ~GTAbstractQueue()
        {
            try
            {
                Dispose(false);
            }
            catch
            {
                // ignored
            }
        }
    }
}
