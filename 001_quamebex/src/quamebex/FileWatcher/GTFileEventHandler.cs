/*
 * Watches one folder tree recursively and passes file events through exclusion filters to a
 * GTFileWorkerQueue for the same folder. A folder whose path ends with the service-latest name
 * uses the stricter service filter. In that folder, any change under a "conf" folder also
 * (re)starts a one-minute timer that writes a ".restart" marker file in the process's current
 * directory. Stop turns event raising off and then stops the queue's worker thread.
 */
using System;
using System.IO;
using System.Threading;
using quamebex.Const;
using quamebex.FileWatcher.Queue;
using Shared.Const;
using Shared.Utils;

namespace quamebex.FileWatcher
{
    public class GTFileEventHandler : IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly FileSystemWatcher _fileSystemWatcher;

        private readonly GTFileWorkerQueue _workerQueue;
        /// <summary>
        /// Set once in the constructor and chooses both the filter and whether conf changes
        /// schedule a restart marker.
        /// </summary>
        private readonly bool _isService;
        private readonly Lock _restartFileLock = new();
        /// <summary>
        /// Created lazily under _restartFileLock by the first conf change and reused after that.
        /// </summary>
        private Timer _restartFileTimer;

        public GTFileEventHandler(string dir)
        {
            // A trailing separator is trimmed so "...\gardenor-service-latest\" is also seen as
            // the service folder.
            _isService = dir.TrimEnd('\\', '/').EndsWith(GTSyncConsts.ServiceLatestDir, StringComparison.OrdinalIgnoreCase);
            _workerQueue = new(dir);

            Logger.Info("Starting file system watcher for {0}", dir);

            // A 64 KB buffer (65536 bytes) lets the watcher hold more pending events before it
            // overflows; subfolders are included, so Name is a relative path such as
            // "sub\file.txt".
            _fileSystemWatcher = new(dir)
            {
                InternalBufferSize = 65536,
                NotifyFilter = NotifyFilters.FileName
                               | NotifyFilters.DirectoryName
                               | NotifyFilters.LastWrite,
                IncludeSubdirectories = true,
                EnableRaisingEvents = true
            };

            _fileSystemWatcher.Changed += OnChanged;
            _fileSystemWatcher.Created += OnChanged;
            _fileSystemWatcher.Deleted += OnChanged;
            _fileSystemWatcher.Renamed += OnRenamed;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            _restartFileTimer?.Dispose();
            _fileSystemWatcher.Dispose();
        }

        public void Stop()
        {
            // Events are switched off first, so no new events are enqueued while the queue's
            // thread is being stopped.
            _fileSystemWatcher.EnableRaisingEvents = false;
            _workerQueue.StopThread();
        }

        /// <summary>
        /// Used for local non service watchers
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private static bool Excluded(FileSystemEventArgs e)
        {
            // Prefix checks match the start of the relative Name, so "serveronly" excludes
            // everything below a top-level serveronly folder, and the tree structure and sync lock
            // files written by the worker queue do not trigger new events.
            return e?.Name is null
                   || e.Name.StartsWith(GTSyncConsts.FileTreeStructure, StringComparison.OrdinalIgnoreCase)
                   || e.Name.StartsWith(GTSyncConsts.SyncLockFileName, StringComparison.OrdinalIgnoreCase)
                   || e.Name.StartsWith("serveronly", StringComparison.OrdinalIgnoreCase)
                   || e.Name.StartsWith(@"configuration\database\Backup", StringComparison.OrdinalIgnoreCase)
                   || e.Name.ToLower().EndsWith("Thumbs.db", StringComparison.OrdinalIgnoreCase)
                   || e.Name.ToLower().EndsWith("~tmp", StringComparison.OrdinalIgnoreCase)
                   || e.Name.ToLower().EndsWith(".lock", StringComparison.OrdinalIgnoreCase);
        }

        private static bool ExcludedService(FileSystemEventArgs e)
        {
            // The service filter adds results, service log files, ".restart" markers and conf
            // change logs on top of Excluded; since && binds tighter than ||, each
            // StartsWith/EndsWith pair must hold together for its file to be excluded.
            return e?.Name is null
                   || Excluded(e)
                   || e.Name.StartsWith("results", StringComparison.OrdinalIgnoreCase)
                   || e.Name.StartsWith(GTAppConsts.SyncServiceLogName) && e.Name.EndsWith(".log")
                   || e.Name.StartsWith(GTAppConsts.ControlServiceLogName) && e.Name.EndsWith(".log")
                   || e.Name.ToLower().EndsWith(".restart", StringComparison.OrdinalIgnoreCase)
                   || e.Name.StartsWith("conf", StringComparison.OrdinalIgnoreCase) && e.Name.EndsWith("change.log", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsConfChange(string fullPath)
        {
            // Matches a "conf" segment anywhere in the full path with either separator, for
            // example "D:\svc\conf\app.json" matches while "D:\svc\config\app.json" does not.
            return fullPath.Contains($@"{Path.DirectorySeparatorChar}conf{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)
                   || fullPath.Contains($@"{Path.AltDirectorySeparatorChar}conf{Path.AltDirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase);
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            if (_isService ? ExcludedService(e) : Excluded(e))
            {
                return;
            }

            // The restart is scheduled before the directory check below, so a Changed event on a
            // conf folder itself still counts.
            if (_isService && IsConfChange(e.FullPath))
            {
                ScheduleRestartFile();
            }

            // No need to check when directory changed
            if (Directory.Exists(e.FullPath) && e.ChangeType == WatcherChangeTypes.Changed)
            {
                return;
            }

            _workerQueue.Enqueue(new GTFileEvent(e));
        }

        private void OnRenamed(object sender, RenamedEventArgs e)
        {
            if (_isService ? ExcludedService(e) : Excluded(e))
            {
                return;
            }

            if (_isService && IsConfChange(e.FullPath))
            {
                ScheduleRestartFile();
            }

            _workerQueue.Enqueue(new GTFileEvent(e));
        }

        private void ScheduleRestartFile()
        {
            using (_restartFileLock.EnterScope())
            {
                // Created with infinite due time and period so it cannot fire before Change; each
                // call then resets the due time to one minute, so a burst of conf changes writes
                // the marker once, a minute after the last change.
                _restartFileTimer ??= new Timer(_ => WriteRestartFile(), null, Timeout.Infinite, Timeout.Infinite);
                _restartFileTimer.Change(TimeSpan.FromMinutes(1), Timeout.InfiniteTimeSpan);
            }
        }

        private static void WriteRestartFile()
        {
            try
            {
                // The marker goes to the process's current directory, not to the watched folder.
                string path = Path.Combine(Environment.CurrentDirectory, ".restart");
                File.WriteAllText(path, string.Empty);
                Logger.Debug("Created restart marker file {0}", path);
            }
            catch (Exception ex)
            {
                Logger.Error("Could not create restart marker file. Error: {0}", ex);
            }
        }
    }
}
