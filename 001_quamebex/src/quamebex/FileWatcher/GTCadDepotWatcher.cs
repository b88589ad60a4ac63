/*
 * Watches the first-level folders of a depot directory. It keeps one GTEnvironmentWatcher per
 * subfolder in a concurrent dictionary keyed by full path, plus a non-recursive FileSystemWatcher
 * that adds, drops or swaps entries when folders are created, deleted or renamed. After each such
 * change, and at start and stop, the list of subfolder names is written as a structure zip into
 * the depot. The constructor runs the setup on its own thread, which then blocks on
 * CadDepotWaitEvent. Setting that event, as Dispose does, makes the thread stop every environment
 * watcher and write the structure once more.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Utils;
using quamebex.Const;

namespace quamebex.FileWatcher
{
    public class GTCadDepotWatcher : IDisposable
    {
        /// <summary>
        /// Logger for this class
        /// </summary>
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly string _cadDepot;
        /// <summary>
        /// Keyed by the full folder path as reported by Directory.GetDirectories or the watcher
        /// event, so create, delete and rename events find their entry by that same path.
        /// </summary>
        private readonly ConcurrentDictionary<string, GTEnvironmentWatcher> _watchers;
        private FileSystemWatcher _fileWatcher;

        public Thread WatcherThread { get; }

        public ManualResetEvent CadDepotWaitEvent { get; } = new ManualResetEvent(false);

        public GTCadDepotWatcher(string cadDepot)
        {
            _watchers = new();
            _cadDepot = cadDepot;

            WriteCadDepotStructure();

            Logger.Info("Starting FileWatcher for {0}", cadDepot);

            WatcherThread = new(() =>
            {
                // Watchers for folders that already exist are built in parallel, which the
                // concurrent dictionary allows; folders appearing later are added by the event
                // handlers below.
                Parallel.ForEach(Directory.GetDirectories(cadDepot), CreateEnvironmentWatcher);

                // Only directory-name events directly under the depot are raised, so file changes
                // inside an environment never reach this watcher; those are handled by each
                // GTEnvironmentWatcher.
                _fileWatcher = new (cadDepot)
                {
                    NotifyFilter = NotifyFilters.DirectoryName,
                    IncludeSubdirectories = false,
                    EnableRaisingEvents = true
                };

                _fileWatcher.Created += CreateNew;
                // Changed is routed to the same handler as Created; DoCreate returns early for
                // known paths, so repeated events for an existing folder only rewrite the
                // structure zip.
                _fileWatcher.Changed += CreateNew;
                _fileWatcher.Deleted += StopWatcher;
                _fileWatcher.Renamed += RenameWatcher;

                CadDepotWaitEvent.WaitOne();

                Logger.Info("Stopping FileWatchers for {0}", cadDepot);

                CleanUp();
            });

            WatcherThread.Start();
        }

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
                CadDepotWaitEvent.Set();
                // Waits until the thread has created the file watcher and run CleanUp, so both
                // are done before the file watcher and event are disposed below.
                WatcherThread.Join();
            }
            catch
            {
                // ignored
            }

            _fileWatcher.Dispose();
            CadDepotWaitEvent.Dispose();
        }

        private void CleanUp()
        {
            // CleanUp stops the watchers but leaves them in the dictionary.
            foreach (var (key, value) in _watchers)
            {
                Logger.Info("Stopping watcher {0}", key);

                value.Stop();
            }

            WriteCadDepotStructure();
        }

        private void CreateEnvironmentWatcher(string path)
        {
            Logger.Info("Starting file watcher for directory {0}", path);

            _watchers.TryAdd(path, new(path));
        }

        private void CreateNew(object sender, FileSystemEventArgs e)
        {
            DoCreate(e.FullPath);
            WriteCadDepotStructure();
        }

        /// <summary>
        /// Adds a watcher only for a path not yet in the dictionary, so a folder gets one entry
        /// however many create or change events arrive for it.
        /// </summary>
        private void DoCreate(string path)
        {
            // Check if the directory is already in the list of known watchers.
            if (_watchers.ContainsKey(path))
            {
                return;
            }

            CreateEnvironmentWatcher(path);
        }

        private void DoStop(string path)
        {
            if (!_watchers.ContainsKey(path))
            {
                return;
            }

            // TryRemove can still fail when another event handler removed the same path after the
            // ContainsKey check; the watcher is then stopped only by that other handler.
            if (!_watchers.TryRemove(path, out GTEnvironmentWatcher oldWatcher))
            {
                return;
            }

            oldWatcher.Stop();
        }

        private void RenameWatcher(object sender, RenamedEventArgs e)
        {
            Logger.Info("Rename file watcher {0} to {1}", e.OldFullPath, e.FullPath);
            // The new path gets its watcher before the old one is stopped, and both happen before
            // the structure zip is rewritten, so the zip lists the new folder name.
            DoCreate(e.FullPath);
            DoStop(e.OldFullPath);
            WriteCadDepotStructure();
        }

        private void StopWatcher(object sender, FileSystemEventArgs e)
        {
            Logger.Info("Stopping file watcher {0} folder was deleted.", e.FullPath);

            DoStop(e.FullPath);

            WriteCadDepotStructure();
        }

        private void WriteCadDepotStructure ()
        {
            Logger.Info("Write gardenor_caddepot_structure");

            // Create list of first level subs, we don't need more and the get the name of it.
            var subDirs = Directory.GetDirectories(_cadDepot)
                .Select(d => new DirectoryInfo(d).Name)
                .ToList();

            // Only the folder names are written, for example "D:\depot\env1" becomes "env1".
            GTFileUtil.WriteStructureZip(_cadDepot, GTSyncConsts.CadDepotStructure, subDirs);
        }
    }
}
