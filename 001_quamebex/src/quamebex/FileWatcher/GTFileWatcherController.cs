/*
 * Starts a GTCadDepotWatcher for GTGlobals.CadDepot and a GTFileEventHandler for the application's
 * base directory, both on a controller thread that then parks on _waitingEvent. Stop releases and
 * joins that thread, stops the handler, and signals the depot watcher to stop its environment
 * watchers.
 */
using System;
using System.Threading;
using quamebex.FileWatcher.Queue;

namespace quamebex.FileWatcher
{
    public class GTFileWatcherController : IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly Thread _controllerThread;
        private GTCadDepotWatcher _cadDepotWatcher;
        private GTFileEventHandler _fileEventHandler;

        private readonly ManualResetEvent _waitingEvent = new ManualResetEvent(false);

        public GTFileWatcherController()
        {
            Logger.Info("Start controller Thread");

            _controllerThread = new(() =>
            {
                Logger.Info("Search folder {0}", GTGlobals.CadDepot);

                _cadDepotWatcher = new (GTGlobals.CadDepot);
                // The base directory gets its own handler; when its path ends with the
                // service-latest name, that handler applies the service filters and restart
                // marker.
                _fileEventHandler = new (AppDomain.CurrentDomain.BaseDirectory);

                _waitingEvent.WaitOne();

                Logger.Info("Controller thread stopped");
            });

            _controllerThread.Start();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            try
            {
                Stop();
            }
            catch 
            {
                // ignored
            }

            // Stop runs first, so the event has already been set before it is disposed.
            _waitingEvent.Dispose();
        }

        public void Stop()
        {
            try
            {
                // The controller thread is released and waited for first, so the handlers it
                // creates exist before they are stopped; the depot watcher is waited for 10 ms.
                _waitingEvent?.Set();
                _controllerThread?.Join();
                _fileEventHandler?.Stop();
                // Setting this event lets the depot watcher's thread stop each environment watcher
                // and rewrite the structure zip.
                _cadDepotWatcher?.CadDepotWaitEvent.Set();
                _cadDepotWatcher?.WatcherThread.Join(10);
            }
            catch
            {
                // ignored
            }
        }
    }
}
