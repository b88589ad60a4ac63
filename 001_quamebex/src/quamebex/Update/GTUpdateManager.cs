/*
 * Checks for a service update by syncing the configured update source into the executable folder,
 * inline and without a license check. When that sync reports changes, it marks an update as
 * running and stops the service through GTGlobals.DoStop with code 0.
 */
using quamebex.Sync;
using quamebex.Sync.Worker;
using Shared.Extensions;
using NLog;
using System;
using System.Threading;
using quamebex.Config;


namespace quamebex.Update
{
    public static class GTUpdateManager
    {
        #region Static Fields and Constants

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        #endregion


        #region Static Properties

        public static bool UpdateIsRunning { get; set; }

        #endregion


        #region Methods

        internal static void CheckForUpdate(IGTSyncWorker worker)
        {
            // Reset on every check, so the flag is true only after this check triggered a
            // shutdown.
            UpdateIsRunning = false;
            if (GTGlobals.Config[GTServiceConfig.ServiceUpdateSource].IsEmpty())
                return;
            // Count 1 matches the single Signal in GTSyncer, also when the folder is already
            // syncing and it returns early.
            var waitHandle = new CountdownEvent(1);
            // ReSharper disable once ObjectCreationAsStatement
            new GTSyncer(GTGlobals.Config[GTServiceConfig.ServiceUpdateSource], AppDomain.CurrentDomain.BaseDirectory,
                worker, waitHandle, UpdateService, false, true);
            waitHandle.Wait();
        }

        private static void RestartThread()
        {
            UpdateIsRunning = true;
            Logger.Info("Shutting down");
            // GTGlobals.DoStop is set by the service's ExecuteAsync; if it is still null, the
            // exception is logged by UpdateService.
            GTGlobals.DoStop.Invoke(0);
        }

        private static void UpdateService()
        {
            try
            {
                Logger.Info("Service needs update");
                RestartThread();
            }
            catch (Exception e)
            {
                Logger.Error("Update broken. \nError: {0}", e);
            }
        }

        #endregion
    }
}
