/*
 * Mirrors one local environment folder onto a satellite share through the share's sync worker. The
 * constructor builds the destination environment path and prepares it by creating it and pruning
 * stale environments. It then starts a full sync, schedules a recurring Quartz job that receives
 * this queue, and finally starts the worker thread. File events come in through Enqueue, and
 * Dequeue replays them on that thread, each copying, creating, deleting or renaming the matching
 * path under the environment on the destination. SyncNow runs a blocking full sync; StopThread
 * prunes stale environments and stops the thread.
 */
using quamebex.Config;
using quamebex.Const;
using quamebex.Quartz;
using quamebex.Sync;
using quamebex.Sync.Worker;
using Quartz;
using Shared.Extensions;
using Shared.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace quamebex.FileWatcher.Queue
{
    public class GTSatelliteShareQueue : GTAbstractQueue
    {
        #region Fields & Properties

        /// <summary>
        /// Destination path of this environment: the share's satellite root combined with the
        /// environment name by the destination handler.
        /// </summary>
        private readonly string _environment;
        /// <summary>
        /// Sync handler type from the share config; DeleteFalseShares does anything only when it
        /// equals GTShareConfig.FileSync.
        /// </summary>
        private readonly string _handlerName;
        private readonly string _name;
        private readonly IGTSyncWorker _worker;

        #endregion

        #region Constructors

        public GTSatelliteShareQueue(GTShareConfig share, string environmentName, GTMetaData mainDirObjs)
        {
            _name = share[GTShareConfig.ServiceShareName];
            _worker = share.GetShareWorker();
            DirObjs = mainDirObjs;

            _environment = _worker.DestinationHandler.Combine( share[GTShareConfig.ServiceSatShare], environmentName);

            _handlerName = share[GTShareConfig.ServiceSyncHandler];

            // Dequeue deletes this file once it drains the queue.
            SyncLockFile = _worker.DestinationHandler.Combine(_environment, GTSyncConsts.SyncLockFileName);

            Logger.Info("Starting sharequeue {0}", _environment);

            // DoSyncEnv does not wait on its countdown, unlike SyncNow.
            DoSyncEnv();
            var job = new JobKey(share[GTShareConfig.ServiceShareName], GTQuartzScheduler.SatShare);

            var jobDetails = JobBuilder.Create<GTSatelliteSyncJob>()
                .WithIdentity(job)
                .Build();

            // Hands this queue to the scheduled job through its data map under the key
            // "shareQueue".
            jobDetails.JobDataMap["shareQueue"] = this;

            var trigger = TriggerBuilder.Create()
                .WithIdentity(new TriggerKey(share[GTShareConfig.ServiceShareName], GTQuartzScheduler.SatShare));

            ITrigger jobTrigger;

            // Prefer a specific daily time if configured: "HH" or "HH:mm" (UTC)
            string syncTime;
            // A non-empty ShareSyncTime takes precedence over ShareSyncInterval.
            if (GTGlobals.Config.TryGetValue(GTServiceConfig.ShareSyncTime, out syncTime) && !syncTime.IsEmpty())
            {
                var timeParts = syncTime.Trim().Split(':');
                // A non-numeric hour or minute makes int.Parse throw out of the constructor.
                int hh = int.Parse(timeParts[0]);
                int mm = (timeParts.Length > 1) ? int.Parse(timeParts[1]) : 0;

                // Quartz cron fields run seconds, minutes, hours, day, month, weekday: "06:30"
                // gives "0 30 6 * * ?" and "7" gives "0 0 7 * * ?", each firing once a day in UTC.
                jobTrigger = trigger
                    .WithCronSchedule($"0 {mm} {hh} * * ?", cron => cron.InTimeZone(TimeZoneInfo.Utc))
                    .Build();

                Logger.Info("Scheduled share sync for {0} daily at {1:D2}:{2:D2}", _environment, hh, mm);
            }
            else
            {
                // Fallback: repeating interval in minutes
                int intervalMinutes = GTGlobals.Config.TryGetValue(GTServiceConfig.ShareSyncInterval, out var intervalStr)
                    ? int.Parse(intervalStr)
                    : 480;

                // Without ShareSyncInterval the interval is 480 minutes, eight hours; StartNow
                // makes the first firing immediate.
                jobTrigger = trigger
                    .WithSimpleSchedule(s => s.WithIntervalInMinutes(intervalMinutes).RepeatForever())
                    .StartNow()
                    .Build();

                Logger.Info("Scheduled share sync for {0} every {1} minutes", _environment, intervalMinutes);
            }

            GTQuartzScheduler.GetInstance().StartJobAsync(jobDetails, jobTrigger, true).ConfigureAwait(false);

            // The worker thread starts last, after the initial sync and the schedule are set up.
            WorkerThread = new Thread(WaitForEvent);
            WorkerThread.Start();
        }

        #endregion

        #region Methods

        protected override bool Dequeue()
        {
            try
            {
                // With Delay at 0 the loop drains every queued event; with a non-zero Delay it
                // handles at most one and returns false, leaving the lock file in place.
                do
                {
                    if (!FileEventQueue.IsEmpty && FileEventQueue.TryDequeue(out GTFileEvent result))
                        DequeueEvent(result);
                    else
                        break;
                } while (Delay == 0);

                if (Delay != 0)
                    return false;
            }
            catch (Exception e)
            {
                // An exception from one event ends this pass; the lock file is still removed and
                // true returned.
                Logger.Error("Could not sync {0}. \nError: {1}", _environment, e);
            }

            if (File.Exists(SyncLockFile))
                GTFileUtil.DeleteFile(SyncLockFile);
            return true;
        }

        public override void Enqueue(GTFileEvent fileEvent)
        {
            DoEnqueue(fileEvent, nameof(GTSatelliteShareQueue));
            ReleaseThreadLock(0);
        }

        public override void StopThread()
        {
            try
            {
                DeleteFalseShares();
                Logger.Info("Stopping Worker Thread");
                // The flag is set before signalling, so it is already set when the waiting thread
                // wakes.
                IsInterrupted = true;
                SignalEvent.Set();
                // Join waits at most 10 milliseconds, so StopThread can return while the thread
                // still runs.
                WorkerThread.Join(10);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        public void SyncNow()
        {
            // Blocks until the countdown passed to GTSyncer reaches zero.
            var lck = new CountdownEvent(1);
            new GTSyncer(DirObjs.FullName, _environment, _worker, lck, _name);
            lck.Wait();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Removes from every satellite share the environment folders that have no counterpart
        /// under the local CadDepot folder, plus, when a share has a whitelist, local environments
        /// not on it.
        /// </summary>
        private void DeleteFalseShares()
        {
            if (_handlerName != GTShareConfig.FileSync) { return; }

            var envPaths = new DirectoryInfo(GTGlobals.CadDepot).GetDirectories().Select(x => x.Name).ToList();

            foreach (var share in GTGlobals.SatelliteShares)
            {
                // Each share is listed and cleaned through its own destination handler.
                var handler = share.ShareSyncWorker.DestinationHandler;
                var destEnvPaths = handler.GetShareEnvs(share[GTShareConfig.ServiceSatShare]);

                // Example: local A, B, C and destination A, D give D; a whitelist "A, B" adds C,
                // so D and C are removed where they exist.
                var absentEnvPaths = destEnvPaths.Except(envPaths).ToList();

                // Take care of potential environment whitelist
                var whiteEnv = share[GTShareConfig.ServiceEnvWhiteList].Split(',', StringSplitOptions.TrimEntries);
                // The split runs even on an empty whitelist, but its result is used only when the
                // whitelist is non-empty; TrimEntries lets "A, B" match A and B.
                if (!share[GTShareConfig.ServiceEnvWhiteList].IsEmpty())
                {
                    absentEnvPaths.AddRange(envPaths.Except(whiteEnv));
                }

                // Each name is checked on the destination first, so an environment that was never
                // copied there is skipped.
                foreach (var del in absentEnvPaths.Where(del => handler.DirExists(
                             handler.Combine( share[GTShareConfig.ServiceSatShare], del))))
                {
                    handler.DeleteFolder(
                        handler.Combine( share[GTShareConfig.ServiceSatShare], del), true);
                }
            }
        }

        private void DequeueEvent(GTFileEvent fileEvent)
        {
            // Events of any other change type are only logged.
            switch (fileEvent.ChangeType)
            {
                case WatcherChangeTypes.Changed:
                    OnChanged(fileEvent);
                    return;
                case WatcherChangeTypes.Created:
                    OnCreated(fileEvent);
                    return;
                case WatcherChangeTypes.Deleted:
                    OnDeleted(fileEvent);
                    return;
                case WatcherChangeTypes.Renamed:
                    OnRenamed(fileEvent);
                    return;
            }

            Logger.Debug("Dequeue event is no rename, change, create or delete event.");
        }

        private void DoSyncEnv()
        {
            // Creates the environment folder if needed and prunes stale ones before syncing; a
            // failed creation is logged and the sync still starts.
            EnvironmentCheck();
            var lck = new CountdownEvent(1);
            new GTSyncer(DirObjs.FullName, _environment, _worker, lck, _name);
        }

        private void EnvironmentCheck()
        {
            if (!_worker.DestinationHandler.DirExists(_environment))
            {
                try
                {
                    _worker.DestinationHandler.CreateDirectory(_environment);
                }
                catch (Exception e)
                {
                    Logger.Error("Directory {0} could not be created. \nError: {1}", _environment, e);
                }
            }

            DeleteFalseShares();
        }

        private void OnChanged(GTFileEvent e)
        {
            var value = e.FullPath;
            var syncFile = Path.Combine(_environment, e.Name);
            try
            {
                // A change to a directory copies nothing; only file contents are written to the
                // destination.
                if (File.GetAttributes(value).HasFlag(FileAttributes.Directory))
                {
                    Logger.Debug("Directory {0} changed.", value);
                }
                else
                {
                    var srcStream = _worker.SourceHandler.GetFileReader(value);
                    _worker.DestinationHandler.WriteFile(srcStream, syncFile);
                    Logger.Info("Changed file {0}", syncFile);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged at debug level only, so a failing event is skipped without
                // stopping the queue.
                Logger.Debug(ex);
            }
        }

        private void OnCreated(GTFileEvent e)
        {
            var value = e.FullPath;
            var syncFile = Path.Combine(_environment, e.Name);
            try
            {
                if (File.GetAttributes(value).HasFlag(FileAttributes.Directory))
                {
                    _worker.DestinationHandler.CreateDirectory(syncFile);
                    Logger.Info("Directory {0} created.", syncFile);
                }
                else
                {
                    var srcStream = _worker.SourceHandler.GetFileReader(value);
                    _worker.DestinationHandler.WriteFile(srcStream, syncFile);
                    Logger.Info("File {0} created.", syncFile);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex);
            }
        }

        private void OnDeleted(GTFileEvent e)
        {
            var syncFile = Path.Combine(_environment, e.Name);
            try
            {
                // The source no longer exists, so the destination decides whether a folder or a
                // file is removed.
                if (_worker.DestinationHandler.DirExists(syncFile))
                {
                    _worker.DestinationHandler.DeleteFolder(syncFile, true);
                    Logger.Info("Directory {0} deleted.", syncFile);
                }
                else
                {
                    _worker.DestinationHandler.DeleteFile(syncFile);
                    Logger.Info("File {0} deleted.", syncFile);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex);
            }
        }

        private void OnRenamed(GTFileEvent e)
        {
            var oldSyncFile = Path.Combine(_environment, e.OldName);
            var sourcePath = e.FullPath;
            var syncFile = Path.Combine(_environment, e.Name);
            try
            {
                // The new source path decides the kind: folders are moved at the destination,
                // while files are deleted under the old name and copied afresh from the source.
                if (File.GetAttributes(sourcePath).HasFlag(FileAttributes.Directory))
                {
                    _worker.DestinationHandler.MoveDirectory(oldSyncFile, syncFile);
                    Logger.Info("Directory {0} renamed to {1}.", oldSyncFile, syncFile);
                }
                else
                {
                    _worker.DestinationHandler.DeleteFile(oldSyncFile);
                    var srcStream = _worker.SourceHandler.GetFileReader(sourcePath);
                    _worker.DestinationHandler.WriteFile(srcStream, syncFile);
                    Logger.Info("File {0} renamed to {1}", oldSyncFile, syncFile);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex);
            }
        }

        #endregion
    }
}
