/*
 * Runs one synchronization of a source folder into an environment through an IGTSyncWorker, either
 * inline or on a new thread. A global set of environments in sync keeps two syncs of one
 * environment from overlapping. The caller's CountdownEvent is signalled when a sync ends, fails,
 * lacks a license or is skipped as a duplicate. DoWork waits for a source lock file and holds a
 * lock file in the environment during the sync. It then reports the result, writes a restart
 * marker if the worker asks for one and runs the callback when the worker reported changes.
 */
using quamebex.Config;
using quamebex.Const;
using quamebex.Info;
using quamebex.Sync.Worker;
using quamebex.Update;
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;


namespace quamebex.Sync
{
    public class GTSyncer
    {
        #region Fields

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();


        private readonly string _name;


        private readonly bool _needsLicense;

        private readonly IGTSyncWorker _syncWorker;

        /// <summary>
        /// Set from the DoSync result and read in the finally block to decide whether the callback
        /// runs.
        /// </summary>
        private bool _cadDepotChanged;

        #endregion


        #region .ctor

        public GTSyncer(string sourceFolder, string environment, IGTSyncWorker worker, CountdownEvent waitHandle,
            Action action = null, bool needsLicense = true, bool sync = false)
        {
            // Guard against a second concurrent sync of the same environment; the skipped sync
            // still signals, so a caller waiting on it returns. Note the second constructor skips
            // this guard and never adds the entry.
            lock (GTGlobals.EnvironmentsAtSync)
            {
                if (GTGlobals.EnvironmentsAtSync.Contains(environment))
                {
                    waitHandle.Signal();
                    return;
                }
                GTGlobals.EnvironmentsAtSync.Add(environment);
            }
            _needsLicense = needsLicense;
            _syncWorker = worker;
            _name = GTServiceConfig.ComputerName;
            // With sync set, DoWork runs on the calling thread, so the constructor returns only
            // after cleanup and the callback, as GTUpdateManager requests.
            if (sync)
            {
                DoWork(sourceFolder, environment, waitHandle, action);
                return;
            }

            new Thread(() => DoWork(sourceFolder, environment, waitHandle, action)).Start();
        }

        public GTSyncer(string sourceFolder, string environment, IGTSyncWorker worker, CountdownEvent waitHandle,
            string name, Action action = null)
        {
            _needsLicense = true;
            _syncWorker = worker;
            _name = name ?? GTServiceConfig.ComputerName;
            new Thread(() => DoWork(sourceFolder, environment, waitHandle, action)).Start();
        }

        #endregion


        #region Methods

        private void DoWork(string sourceFolder, string environment, CountdownEvent waitHandle, Action action)
        {
            // A null environment or source ends the work at once, without signalling waitHandle or
            // removing the environment entry.
            if (environment == null || sourceFolder == null)
                return;
            Thread.Sleep(10);
            // The worker receives this count of one. The syncer signals its own share after DoSync
            // and then waits, so Wait also covers any counts the worker may have added and not yet
            // signalled.
            var mainWaitHandle = new CountdownEvent(1);
            // Without a license, the sync is abandoned and shutdown info is sent; as in the
            // cleanup below, the environment is freed for the next sync and waitHandle signalled.
            if (_needsLicense && !GTGlobals.LicenseManager.CheckOutLicense())
            {
                var shutdownInfo = new GTShutdownInfo
                {
                    ErrorMessage =
                        "No valid license found on server " + GTGlobals.Config["service.lic.server"],
                    ShutDownTime = DateTime.UtcNow.ToString()
                };
                Logger.Error("No valid license found on server {0}", GTGlobals.Config["service.lic.server"]);
                Logger.Error("Synchronization disabled!");
                shutdownInfo.SendShutdownInfo();
                lock (GTGlobals.EnvironmentsAtSync)
                    GTGlobals.EnvironmentsAtSync.Remove(environment);
                waitHandle.Signal();
                return;
            }

            Logger.Info("Starting synchronize {0}", environment);
            var srcLockFile = _syncWorker.SourceHandler.Combine(sourceFolder, GTSyncConsts.SyncLockFileName);
            var destLockFile = _syncWorker.SourceHandler.Combine(environment, GTSyncConsts.SyncLockFileName);
            var sw = new Stopwatch();
            var updateInfo = new GTUpdateInformation(environment);
            try
            {
                // Checks the source lock file up to 31 times, sleeping 60 seconds after each hit,
                // so at most about 31 minutes pass before the sync goes ahead even if the lock
                // remains.
                for (var i = 0; _syncWorker.SourceHandler.FileExists(srcLockFile) && i <= 30; i++)
                {
                    Logger.Debug("Found syncLock for environment {0}. Waiting 60 sec.", environment);
                    Thread.Sleep(60000);
                }

                Logger.Debug("Creating syncLock file. {0}", destLockFile);
                // The lock file stays open for the whole sync and is closed when the using block
                // ends; the finally block deletes it.
                using (File.Create(destLockFile))
                {
                    sw.Start();
                    _cadDepotChanged = _syncWorker.DoSync(sourceFolder,
                        environment.TrimEnd('\\', '/'), mainWaitHandle, updateInfo, _name);
                    mainWaitHandle.Signal();
                    mainWaitHandle.Wait();
                }
            }
            catch (Exception e)
            {
                // Any failure here, including a failed lock file creation, is counted as one error
                // on the update info with this fixed message.
                const string info = "Couldn't create objects for comparison. Most likely source data is updated right now.";
                updateInfo.ErrorCount++;
                updateInfo.Error = info;
                Logger.Error("{0} \nError: {1}", info, e);
            }
            finally
            {
                // The environment is freed and waitHandle signalled before the status is sent and
                // the lock file deleted, so a waiting thread can continue while this cleanup is
                // still running.
                lock (GTGlobals.EnvironmentsAtSync)
                    GTGlobals.EnvironmentsAtSync.Remove(environment);
                sw.Stop();
                Logger.Info("Synchronization of {0} took : {1}", Path.GetFileName(environment), sw.Elapsed);
                waitHandle.Signal();
                Logger.Info("Waiting for {0} environments to update", waitHandle.CurrentCount);
                SendUpdateInfo(updateInfo);
                if (_syncWorker.DestinationHandler.FileExists(destLockFile))
                    _syncWorker.DestinationHandler.DeleteFile(destLockFile);
                if (_syncWorker.RestartRequired)
                    WriteRestartMarker();
                // The callback runs only when DoSync returned true; if the sync threw first, the
                // flag keeps its earlier value.
                if (_cadDepotChanged && action != null)
                    action.Invoke();
            }
        }

        private void SendUpdateInfo(GTUpdateInformation updateInfo)
        {
            updateInfo.SendStatus(_syncWorker, _name);
        }

        private static void WriteRestartMarker()
        {
            try
            {
                // An empty .restart file in the current directory, which StartAsync sets to the
                // executable folder.
                var markerPath = Path.Combine(Environment.CurrentDirectory, ".restart");
                File.WriteAllText(markerPath, string.Empty);
            }
            catch (Exception e)
            {
                Logger.Error("Could not write restart marker file. Error: {0}", e.Message);
                Logger.Warn(
                    "GENIUS TOOLS Starter Control Service will not be restarted automatically." +
                    "Please restart GENIUS TOOLS Starter Control Service manually.");
            }
        }

        #endregion
    }
}
