/*
 * Runs one synchronization pass as a Quartz job. It builds a sync worker from configuration and
 * lets the update manager check first, stopping early while an update runs. It then matches the
 * local environment folders under the depot against the list the source offers. Stale or
 * non-whitelisted folders are deleted before the remaining ones are handed to syncers, and the job
 * blocks on a shared CountdownEvent until its count reaches zero. Every exception is caught and
 * logged, so the scheduler never sees the job fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using quamebex.Info;
using quamebex.Sync.Worker;
using quamebex.Update;
using NLog;
using Quartz;
using Shared.Extensions;
using Shared.Utils;
using quamebex.Config;
using quamebex.Const;

namespace quamebex.Sync
{
    /// <summary>
    /// Quartz will not start a second run of this job while one is still executing, so two passes
    /// do not work on the depot folders at once.
    /// </summary>
    [DisallowConcurrentExecution]
    public class GTSyncJob : IJob
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private const string LogSeparator = "############################################################################";

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                // This is built before anything else, so a missing or unknown handler setting
                // throws into the catch below before any folder is touched.
                var handler = CreateHandler();

                Logger.Info(LogSeparator);
                Logger.Info("##################        Synchronization started         ##################");
                Logger.Info(LogSeparator);

                GTUpdateManager.CheckForUpdate(handler);

                if (GTUpdateManager.UpdateIsRunning)
                {
                    Logger.Info(LogSeparator);
                    Logger.Info("##################        Synchronization finished        ##################");
                    Logger.Info(LogSeparator);
                    Logger.Info("Waiting for restart");

                    // While an update runs, the pass logs that it finished, pauses ten seconds and
                    // returns without syncing anything.
                    Thread.Sleep(10000);

                    return;
                }

                if (!GTGlobals.Config.TryGetValue(GTServiceConfig.ServiceSyncSource, out var source))
                {
                    throw new ArgumentException("service.sync.source must be filled");
                }

                var dest = GTGlobals.CadDepot;

                // CreateDir only logs a failure. If the folder is still missing, GetDirectories
                // below throws and the pass ends in the catch.
                if (!Directory.Exists(dest)) CreateDir(dest);

                #region init structure

                var destStructure = Path.Combine(dest, GTSyncConsts.CadDepotStructureZip);
                // A leftover structure zip is removed before GetEnvironmentNames downloads a fresh
                // copy to this same path.
                if (File.Exists(destStructure)) GTFileUtil.DeleteFile(destStructure);

                // Every existing subfolder of the depot counts as an environment, so any folder
                // the source no longer lists is scheduled for deletion.
                var oldEnvs = new DirectoryInfo(dest).GetDirectories().Select(x => x.Name).ToList();

                // Names that are not a single safe path segment are dropped here, before they are
                // combined into paths for creation or deletion.
                var environmentNames = handler
                    .SourceHandler.GetEnvironmentNames(source, dest)
                    .Where(IsSafeEnvironmentName)
                    .ToList();

                var toDelete = oldEnvs.Except(environmentNames, StringComparer.OrdinalIgnoreCase).ToList();

                // With a non-empty whitelist, offered environments not on it are deleted too.
                // Entries are split on commas and trimmed, so "a, b" matches "b".
                if (!GTGlobals.Config[GTServiceConfig.ServiceEnvWhiteList].IsEmpty())
                {
                    var whitelist = GTGlobals.Config[GTServiceConfig.ServiceEnvWhiteList].Split(',', StringSplitOptions.TrimEntries);
                    toDelete.AddRange(environmentNames.Except(whitelist, StringComparer.OrdinalIgnoreCase));
                }

                // Example: local folders A, B, C and offered B, C, D give toDelete {A}. A
                // whitelist of "B" adds C and D, so only B remains here. D has no local folder, so
                // DeleteOldEnvironments passes over it.
                environmentNames = environmentNames.Except(toDelete, StringComparer.OrdinalIgnoreCase).ToList();

                #endregion

                // The count starts at one per environment, and StartEnvironmentUpdater hands this
                // handle to each GTSyncer. The worker adds one count per file it marks for copy
                // and signals once per file processed. With no environments the count is zero and
                // Wait returns at once.
                CountdownEvent waitHandle = new CountdownEvent(environmentNames.Count());

                #region remove old environments

                // Deletion is awaited in full before any updater is started.
                await DeleteOldEnvironments(dest, toDelete).ConfigureAwait(false);

                #endregion

                #region update environments

                StartEnvironmentUpdater(source, dest, environmentNames, waitHandle);

                #endregion

                // This blocks the job thread until every count has been signalled; no timeout is
                // given.
                waitHandle.Wait();

                Logger.Info("All environments up to date....");

                // This runs only after the wait above returns, so the machine's sync information
                // is reset once per completed pass.
                GTGlobalSyncInformation.Reset(Environment.MachineName);

                Logger.Info(LogSeparator);
                Logger.Info("##################        Synchronization finished        ##################");
                Logger.Info(LogSeparator);
            }
            catch (Exception ex)
            {
                // The exception is logged with its stack and then its message alone; nothing is
                // rethrown.
                Logger.Error(ex);
                Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Creates the folder or logs why it could not. It does not throw, so a missing folder
        /// surfaces later in the caller.
        /// </summary>
        private static void CreateDir(string dir)
        {
            Logger.Info("Directory {0} does not exists and will be created", dir);
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (Exception e)
            {
                Logger.Error(
                    "Directory {0} could not be created. Please check \"service.sync.handler\" in conf\\gt_service_main.cfg. \nError: {1}",
                    dir, e);
            }
        }

        /// <summary>
        /// Picks the source and destination handler types from the sync handler setting, compared
        /// case-insensitively. The FileSync value uses the file system on both sides; the HttpSync
        /// value reads through the HTTP handler and writes to the file system. Any other or missing
        /// value sends shutdown information before throwing.
        /// </summary>
        private static IGTSyncWorker CreateHandler()
        {
            var handlerName = GTGlobals.Config.TryGetValue(GTServiceConfig.ServiceSyncHandler, out var handlerValue)
                ? handlerValue
                : string.Empty;

            if (handlerName.Equals(GTServiceConfig.FileSync, StringComparison.OrdinalIgnoreCase))
            {
                return new GTSyncWorker<Handler.GTFileSystemHandler, Handler.GTFileSystemHandler>();
            }

            if (handlerName.Equals(GTServiceConfig.HttpSync, StringComparison.OrdinalIgnoreCase))
            {
                return new GTSyncWorker<Handler.GTHttpHandler, Handler.GTFileSystemHandler>();
            }

            GTShutdownInfo shutdownInfo = new GTShutdownInfo
            {
                ErrorMessage = "service.sync.handler must be filled", ShutDownTime = DateTime.UtcNow.ToString()
            };
            shutdownInfo.SendShutdownInfo();

            throw new ArgumentException("service.sync.handler must be filled");
        }

        /// <summary>
        /// Deletes one folder at a time, each recursive delete on a pool thread. An absent folder
        /// is skipped, and a failure is logged without stopping the rest.
        /// </summary>
        private static async Task DeleteOldEnvironments(string destinationFolder, List<string> toDelete)
        {
            foreach (var delete in toDelete)
            {
                try
                {
                    string path = Path.Combine(destinationFolder, delete);

                    if (Directory.Exists(path))
                    {
                        await Task.Run(() => { Directory.Delete(path, true); }).ConfigureAwait(false);
                        Logger.Info($"Deleting {path}");
                    }
                }
                catch (Exception e)
                {
                    Logger.Error($"Could not delete {delete}. \nError: {e}");
                }
            }
        }

        /// <summary>
        /// Filter for the environment list that logs each name it rejects.
        /// </summary>
        private static bool IsSafeEnvironmentName(string environmentName)
        {
            if (GTSyncPathGuard.IsSafePathSegment(environmentName))
            {
                return true;
            }

            Logger.Warn(
                "Ignoring unsafe environment name received from synchronization source: {Environment}",
                environmentName);
            return false;
        }

        /// <summary>
        /// For each environment, this ensures the local folder exists and starts a GTSyncer with a
        /// source path built by the source handler. A folder that cannot be created is only logged,
        /// and its syncer still starts.
        /// </summary>
        private void StartEnvironmentUpdater(
            string sourceFolder,
            string destinationFolder,
            IEnumerable<string> environmentNames,
            CountdownEvent waitHandle)
        {
            foreach (var environment in environmentNames)
            {
                string destination = Path.Combine(destinationFolder, environment);

                #region check if destination exists

                try
                {
                    Directory.CreateDirectory(destination);
                    Logger.Info($"Creating {destination}");
                }
                catch (Exception e)
                {
                    Logger.Error($"Cannot create {destination}. \nError: {e}");
                }

                #endregion

                // Each environment gets a fresh worker, because a worker keeps per-run file lists
                // and counters that DoSync resets.
                var handler = CreateHandler();
                var source = handler.SourceHandler.GenerateSourceFolderPath(sourceFolder, environment);
                // The instance is not kept; the wait handle it receives is the one Execute blocks
                // on.
                new GTSyncer(source, destination, handler, waitHandle, null, true, false);
            }
        }
    }
}
