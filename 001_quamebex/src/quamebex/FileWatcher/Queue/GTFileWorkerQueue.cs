/*
 * Collects the file events of one watched folder and waits until they pause. It then applies the
 * changes and renames to an in-memory tree of the folder, rewrites that tree's zip, and may ask
 * the satellite and main connections to sync. Enqueue creates the sync lock file, resets the delay
 * countdown and signals the worker thread; the base class's WaitForEvent and DoWork loop counts
 * the delay down and then calls Dequeue to drain the queue. Created and deleted events, and any
 * event that cannot be applied, clear _isValid, so the tree is rebuilt from disk after the drain.
 * Each event is also forwarded to the per-share queues that a background task places in
 * SatShareQueue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using quamebex.Config;
using quamebex.Const;
using quamebex.Enums;
using Shared.Extensions;
using Shared.Utils;
using Shared.Connection;

namespace quamebex.FileWatcher.Queue
{
    public class GTFileWorkerQueue : GTAbstractQueue
    {
        private readonly string _rootDir;
        private readonly string _cadDepot;
        /// <summary>
        /// Cleared whenever an event cannot be applied to DirObjs; the next completed drain
        /// rebuilds DirObjs from disk and sets it again.
        /// </summary>
        private bool _isValid = true;
        /// <summary>
        /// "software" expands to two folder names and "none" to an empty list; any other value is
        /// split on commas with empty entries dropped, for example "a,,b" gives ["a", "b"].
        /// </summary>
        private static string[] GetPushList(string pushWhiteList)
        {
            if (pushWhiteList.Equals("software", StringComparison.OrdinalIgnoreCase))
            {
                pushWhiteList = "gardenor-service-latest,software";
            }
            else if(pushWhiteList.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                pushWhiteList = string.Empty;
            }
            return pushWhiteList.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
        }
        /// <summary>
        /// Keyed by share name; CheckShare reads it so each share gets one queue.
        /// </summary>
        public ConcurrentDictionary<string, GTSatelliteShareQueue> SatShareQueue { get; } = new();

        public GTFileWorkerQueue(string dir)
        {
            _rootDir = dir;
            // The trailing separator is trimmed so the parent is the depot, for example
            // "D:\depot\env1\" gives "D:\depot".
            _cadDepot = Directory.GetParent(_rootDir.TrimEnd('\\', '/'))?.FullName;
            SyncLockFile = Path.Combine(dir, GTSyncConsts.SyncLockFileName);

            Logger.Info("Starting queue {0}", dir);

            DirObjs = new(dir, GTPathType.Folder, _cadDepot);

            // The tree zip is written once at start, before any event is processed.
            WriteFileTreeStructure();

            // A substring test, so share queues start for any root path that contains the depot
            // path.
            if (_rootDir.Contains(GTGlobals.CadDepot))
            {
                // Fire and forget, a failure is logged; until the task has run, SatShareQueue may be
                // empty, so early events reach no share.
                StartSatelliteSharesAsync(dir).ContinueWith(task => Logger.Error(
                    "Could not start share queues for {0}. \nError: {1}", dir, task.Exception),
                    TaskContinuationOptions.OnlyOnFaulted);
            }

            // WaitForEvent runs on this thread until StopThread sets IsInterrupted.
            WorkerThread = new(WaitForEvent);
            WorkerThread.Start();
        }

        /// <summary>
        /// Returns false when Enqueue reset Delay during the drain, so DoWork counts down again and
        /// calls Dequeue later; it returns true only after the queue is empty, the tree is written
        /// and the lock file is removed.
        /// </summary>
        protected override bool Dequeue()
        {
            var pushWhiteList = GTGlobals.Config == null ? "none" : GTGlobals.Config[GTServiceConfig.PushWhiteList];
            // A sync is sent when IsEmpty reports the whitelist as empty; otherwise only when a
            // drained path runs through a whitelisted folder. With "none" the push list is empty,
            // so no path can turn it on.
            var doSync = pushWhiteList.IsEmpty();
            var pushList = GetPushList(pushWhiteList);

            while (true)
            {
                if (FileEventQueue.IsEmpty || !FileEventQueue.TryDequeue(out var fileEvent))
                {
                    break;
                }

                // Matches a whitelisted folder name between separators anywhere in the path, for
                // example "...\software\x.dll".
                if (!doSync && pushList.Any(x => fileEvent.FullPath.Contains(Path.DirectorySeparatorChar + x + Path.DirectorySeparatorChar)))
                {
                    doSync = true;
                }

                DequeueEvent(fileEvent);

                // Delay is nonzero only if a new event arrived during this drain, which stops it
                // early and leaves the remaining events for the next pass.
                if (Delay != 0)
                {
                    return false;
                }
            }

            try
            {
                if (!_isValid)
                {
                    // Rebuilding from disk replaces every failed or skipped update made to the
                    // tree during this drain.
                    DirObjs = new(_rootDir, GTPathType.Folder, _cadDepot);

                    _isValid = true;
                }

                WriteFileTreeStructure();
            }
            catch (Exception ex)
            {
                Logger.Error("Can not create JSON file. \nError: {0}", ex);
                // On a write failure the zip is deleted rather than left out of step with the
                // folder.
                GTFileUtil.DeleteFile(Path.Combine(_rootDir, GTSyncConsts.FileTreeStructureZip));
            }

            try
            {
                if (doSync)
                {
                    Logger.Info("Send sync now to satellites and shares");
                    GTGlobals.ConnectionHolder.SatelliteConnection.DoInvoke(GTConnectionConsts.SyncNowMethod);
                    GTGlobals.ConnectionHolder.MainConnection.DoInvoke(GTConnectionConsts.SyncSharesNowMethod);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Can not send sync now. \nError: {0}", ex);
            }

            // Removing the lock file last marks the drain as finished; DoEnqueue creates it again
            // for the next event.
            if (File.Exists(SyncLockFile))
            {
                GTFileUtil.DeleteFile(SyncLockFile);
            }
            return true;
        }

        public override void Enqueue(GTFileEvent fileEvent)
        {
            // DoEnqueue creates the lock file and resets Delay before queuing, so the countdown
            // restarts with each event.
            DoEnqueue(fileEvent, nameof(GTFileWorkerQueue));

            try
            {
                // SatShareQueue is filled on another task; a concurrent dictionary may change
                // during this loop.
                foreach (var value in SatShareQueue.Values)
                {
                    value.Enqueue(fileEvent);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Problems with share queue for {0}. \nError: {1}", fileEvent.FullPath, ex);
            }

            // Signals the worker thread; ReleaseThreadLock retries on failure for up to 6000
            // attempts.
            ReleaseThreadLock(0);
        }

        public override void StopThread()
        {
            try
            {
                Logger.Info("Stopping worker thread");

                // Set before the signal so WaitForEvent returns instead of starting another drain.
                IsInterrupted = true;

                foreach (var (_, value) in SatShareQueue)
                {
                    value.StopThread();
                }

                // SignalEvent is created by WaitForEvent on the worker thread; Set and Join
                // failures fall into the catch and are only logged, and Join waits at most 10 ms.
                SignalEvent.Set();
                WorkerThread.Join(10);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// An empty env whitelist admits every environment; otherwise a trimmed entry must equal
        /// the root folder name, ignoring case, for example "prod, test" admits "...\test". The
        /// share must also not have a queue yet.
        /// </summary>
        private bool CheckShare(GTShareConfig share)
        {
            var doEnv = share[GTShareConfig.ServiceEnvWhiteList].IsEmpty();

            if (!share[GTShareConfig.ServiceEnvWhiteList].IsEmpty())
            {
                var whitelist = share[GTShareConfig.ServiceEnvWhiteList].Split(',', StringSplitOptions.TrimEntries);

                doEnv = whitelist.Any(env => string.Equals(env, Path.GetFileName(_rootDir), 
                    StringComparison.OrdinalIgnoreCase));
            }

            return !SatShareQueue.ContainsKey(share[GTShareConfig.ServiceShareName]) & doEnv;
        }

        private void DequeueEvent(GTFileEvent fileEvent)
        {
            switch (fileEvent.ChangeType)
            {
                case WatcherChangeTypes.Changed:
                    OnChanged(fileEvent);
                    break;
                case WatcherChangeTypes.Renamed:
                    OnRenamed(fileEvent);
                    break;
                default:
                    // Created, deleted and other events are not applied one by one; marking the
                    // tree invalid makes the drain rebuild it from disk.
                    _isValid = false;
                    Logger.Debug("Dequeue event is no rename and no change event. IsValid: {0}", _isValid);
                    break;
            }
        }

        private void DoChangeData(GTMetaData data, string newName)
        {
            Logger.Debug("Trying to create: New name: {0} Caddepot: {1}", newName, _cadDepot);

            if (data.Type == GTPathType.File)
            {
                data.CreateAsFile(newName, _cadDepot);
            }
            else
            {
                data.CreateAsFolder(newName, _cadDepot);
            }
        }

        private void OnChanged(GTFileEvent e)
        {
            Logger.Info(" *********************** OnChanged ***********************");
            Logger.Info("Change type: {0} Name: {1} Full path: {2}", e.ChangeType, e.Name, e.FullPath);

            // Only existing files are handled here; a file that vanished before the drain leads to
            // a rebuild.
            if (!File.Exists(e.FullPath))
            {
                Logger.Debug("File does not exist: {0} Running event type: {1}", e.FullPath, e.ChangeType);
                _isValid = false;
                return;
            }

            if (File.GetAttributes(e.FullPath).HasFlag(FileAttributes.Directory))
            {
                Logger.Debug("File flagged as directory: {0} Running event type: {1}", e.FullPath, e.ChangeType);
                return;
            }

            try
            {
                // For Name "a\b\c.txt" and FullPath "D:\env\a\b\c.txt" this leaves "D:\env\",
                // which becomes the base path, while the full path is passed as the new name.
                var newName = e.FullPath.Replace(e.Name, string.Empty);

                // Name is split into its segments, for example ["a", "b", "c.txt"], which
                // ParseObjects walks one by one down the tree.
                var fullPathParts = new List<string>(e.Name.Split('\\'));
                ParseObjects(fullPathParts, DirObjs, newName, e.FullPath);
            }
            catch (Exception ex)
            {
                Logger.Error("OnChanged failed. \nError: {0}", ex);
                _isValid = false;
            }
        }

        private void OnRenamed(GTFileEvent e)
        {
            Logger.Info("*********************** OnRenamed ***********************");
            Logger.Info("Change type: {0} Name: {1} Old name: {2} Full path: {3} Old full path: {4}", e.ChangeType,
                e.Name, e.OldName,
                e.FullPath, e.OldFullPath);

            if (!File.Exists(e.FullPath) && !Directory.Exists(e.FullPath))
            {
                Logger.Debug("File/Folder does not exist: {0} Running event type: {1}", e.FullPath, e.ChangeType);
                _isValid = false;
                return;
            }

            try
            {
                Logger.Debug("Running event type: {0}", e.ChangeType);

                var newName = e.FullPath;

                // Renames of the tree JSON itself are not tracked in the tree.
                if (Path.GetFileName(e.OldFullPath) == GTSyncConsts.FileTreeStructureJson)
                {
                    return;
                }

                // FullPath ends with Name, so cutting Name off its end leaves the root folder path.
                var path = e.FullPath[..^e.Name.Length];

                // The old name's segments lead to the existing tree entry, for example "a\old.txt"
                // gives ["a", "old.txt"], and that entry then gets the new full path.
                var nameList = new List<string>(e.OldName.Split('\\'));

                // Only applied when the path left after cutting off Name equals the tree's root,
                // ignoring leading and trailing separators.
                if (path.Trim('\\', '/') == DirObjs.FullName.Trim('\\', '/'))
                {
                    ParseObjects(nameList, DirObjs, path, newName);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("OnRenamed failed. \nError: {0}", ex);
                _isValid = false;
            }
        }

        /// <summary>
        /// Walks the tree one segment at a time, removing the first segment of nameList on each
        /// step, so the caller's list is emptied down to its last segment. At the last segment,
        /// DoChangeData updates the found entry with newName. A missing segment or any exception
        /// clears _isValid.
        /// </summary>
        private void ParseObjects(IList<string> nameList, GTMetaData root, string basePath, string newName)
        {
            try
            {
                Logger.Debug("Parse object: ");
                Logger.Debug("NameList.First: {0} NameList.Last: {1} root name: {2} base path: {3} new name: {4}",
                    nameList[0],
                    nameList.Last(), root.Name, basePath, newName);

                var currentPath = basePath;

                var data = root.Data.Find(x => string.Equals(x.Name, nameList[0]));
                if (data == null)
                {
                    Logger.Debug("Object: {0} does not exist.", nameList[0]);
                    // Falls back to a child named like the last segment of the new path, which
                    // covers an entry that already carries the new name.
                    data = root.Data.Find(x => string.Equals(x.Name, newName.Split('\\').Last()));

                    if (data == null)
                    {
                        _isValid = false;
                        return;
                    }
                }
                else
                {
                    Logger.Debug("data.Name: {0} .", data.Name);
                }

                if (nameList.Count > 1)
                {
                    currentPath = Path.Combine(currentPath, nameList[0]);
                    Logger.Debug("New base path: {0} Removing from name list: {1}", currentPath, nameList[0]);

                    nameList.RemoveAt(0);

                    ParseObjects(nameList, data, currentPath, newName);
                }
                else
                {
                    DoChangeData(data, newName);
                }
            }
            catch (Exception ex)
            {
                _isValid = false;

                Logger.Error("Parse object failed. \nError: {0}", ex);
            }
        }

        private async Task StartSatelliteSharesAsync(string dir)
        {
            // Runs on the thread pool; the constructor does not wait for it, so events enqueued
            // before it finishes reach only the shares added so far.
            await Task.Run(() =>
            {
                foreach (var share in GTGlobals.SatelliteShares.Where(CheckShare))
                {
                    Logger.Debug("service.satellite.share: {0}, Root dir: {1}, Handler: {2}, DirObjs.Name: {3}", share[GTShareConfig.ServiceSatShare], _rootDir, share[GTShareConfig.ServiceSyncHandler], DirObjs.Name);

                    // Each share's queue gets the environment folder name and the same DirObjs
                    // instance this queue updates.
                    SatShareQueue[share[GTShareConfig.ServiceShareName]] = 
                        new(share, Path.GetFileName(dir), DirObjs);
                }
            });
        }

        private void WriteFileTreeStructure()
        {
            // Written into the root folder; the name starts with FileTreeStructure, which
            // GTFileEventHandler.Excluded drops, so the write does not queue new events.
            GTFileUtil.WriteStructureZip(_rootDir, GTSyncConsts.FileTreeStructure, DirObjs);
        }
    }
}
