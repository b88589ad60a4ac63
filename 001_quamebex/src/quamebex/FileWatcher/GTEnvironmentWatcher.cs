using System;
using System.Threading;

namespace quamebex.FileWatcher
{
    /// <summary>
    /// Runs one file event handler on its own thread and keeps that thread alive until ResetEvent
    /// is set.
    /// </summary>
    public class GTEnvironmentWatcher : IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// This thread is handling the filesystem events.
        /// </summary>
        private readonly Thread _thread;

        private GTFileEventHandler _fileEventHandler;

        /// <summary>
        /// This event stops the directory watcher.
        /// </summary>
        public ManualResetEvent ResetEvent { get; } = new ManualResetEvent(false);

        public GTEnvironmentWatcher(string dir)
        {
            // Check if the configuration file was read correctly.
            if (!GTGlobals.Config.ConfRight)
            {
                Logger.Error("The configuration file is not filled properly");
                return;
            }

            _thread = new Thread(() =>
            {
                Logger.Info("Starting watcher thread for {0}", dir);

                // The handler is created on the thread, so right after construction it may still
                // be null; Stop waits for the thread.
                _fileEventHandler = new GTFileEventHandler(dir);

                ResetEvent.WaitOne();

                Logger.Info("Stopped watcher thread for {0}", dir);
            });

            _thread.Start();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            Stop();
            ResetEvent.Dispose();
        }

        public void Stop()
        {
            try
            {
                ResetEvent.Set();
                // Waits until the thread has created the handler, so it is always stopped.
                _thread.Join();
                _fileEventHandler?.Stop();
            }
            catch
            {
                // ignored
            }
        }
    }
}
