/*
 * Syncs one environment from a source handler of type S to a destination handler of type D. DoSync
 * resets per-run state, lets the source load its file tree and lets the destination reconcile
 * against it. It then compares every source file with its local copy in parallel and copies the
 * differing ones in parallel. Each marked file adds a count to the caller's CountdownEvent and
 * each processed copy signals it, so the caller's wait cannot end before the copies do. Copying a
 * file under conf or the control service executable sets a restart flag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using quamebex.Const;
using quamebex.Info;
using quamebex.Sync.Handler;
using NLog;
using Shared.Const;
using Shared.Extensions;

namespace quamebex.Sync.Worker
{
    public class GTSyncWorker<S, D> : IGTSyncWorker
        where S : IGTSyncHandler
        where D : IGTSyncHandler
    {
        private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        private int _filesToCopy;
        /// <summary>
        /// Kept as an int so that parallel copy threads can set it with Interlocked.Exchange;
        /// nonzero means a restart is needed.
        /// </summary>
        private int _restartRequired;
        private long _sizeToCopy;

        /// <summary>
        /// Maps marked source files to their local target paths. The search fills it, CopyFiles
        /// reads it, and ResetLists replaces it on the next run.
        /// </summary>
        private ConcurrentDictionary<GTFileInfo, string> _toCopy;

        public GTSyncWorker()
        {
            SourceHandler = new GTSyncSourceHandler<S>(this);
            DestinationHandler = new GTSyncDestinationHandler<D>(this);
        }

        #region IGTSyncWorker Members

        public IGTSyncWriteHandler DestinationHandler { get; }
        public bool RestartRequired => _restartRequired != 0;
        public IGTSyncReadHandler SourceHandler { get; }

        /// <summary>
        /// Reads the source folder plus file name and writes it to the destination. Time and
        /// security are applied after the write, so the write itself does not alter the timestamps
        /// set there.
        /// </summary>
        public void CopyFile(string source, string destination, GTFileInfo key)
        {
            var stream = SourceHandler.GetFileReader(SourceHandler.Combine(source, key.Name));
            DestinationHandler.WriteFile(stream, destination);
            DestinationHandler.SetTimeAndSecurityContext(destination, key);
        }

        public bool DoSync(
            string sourceFolder,
            string environment,
            CountdownEvent waitEvent,
            GTUpdateInformation updateInfo,
            string name)
        {
            #region Init

            // The counters and lists belong to one run; without this reset, files marked in an
            // earlier DoSync would be copied again.
            ResetLists();
            _restartRequired = 0;
            _filesToCopy = 0;
            _sizeToCopy = 0;

            DestinationHandler.DeleteFile(Path.Combine(environment, GTSyncConsts.FileTreeStructureZip));
            var initMessage = SourceHandler.Init(sourceFolder, environment);

            // A non-empty message from Init ends the run: the error is counted in updateInfo and
            // false is returned without searching or copying.
            if (!initMessage.IsEmpty())
            {
                updateInfo.ErrorCount++;
                updateInfo.Error = initMessage;

                return false;
            }

            var changed = DestinationHandler.DoSync(environment, SourceHandler);

            var sourceRoot = SourceHandler.GetRoot();
            var destRoot = DestinationHandler.GetRoot();

            #endregion

            #region Search destination files

            var sourceFiles = new List<GTFileInfo>(SourceHandler.Files);
            // The search is called first, so the || does not skip it when the destination has
            // already reported a change.
            changed = SearchFilesToCopy(sourceFiles, sourceRoot, destRoot, environment, waitEvent, name) || changed;

            #endregion

            #region Begin Copy

            CopyFiles(waitEvent, name);

            #endregion

            #region meta data

            // Metadata is fetched only when no tree zip exists under the destination root for this
            // environment. Either way, the changed flag is returned.
            var zipPath = Path.Combine(DestinationHandler.GetRoot(), environment, GTSyncConsts.FileTreeStructureZip);
            if (File.Exists(zipPath))
            {
                return changed;
            }

            SourceHandler.GetMetaData(environment);

            #endregion

            return changed;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// This only feeds the progress totals. The three excluded kinds of file stay in the copy
        /// map and are still signalled; they are just left out of the file count and size.
        /// </summary>
        private void AddFileInfo(GTFileInfo fi)
        {
            if (string.Equals(fi.Name, "gt_user_x86e_win64.dll", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (string.Equals(fi.Name, "SQLite.Interop.dll", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (fi.Name.EndsWith("~tmp", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            Interlocked.Increment(ref _filesToCopy);
            Interlocked.Add(ref _sizeToCopy, fi.Length);
        }

        /// <summary>
        /// Marks the file when no local copy exists or IsDifferent reports a change. Marking adds
        /// it to the copy map and the totals, and adds one count on waitEvent. An exception is
        /// logged, and if it is raised before marking, the file counts as unchanged.
        /// </summary>
        private bool CheckForChanges(GTFileInfo fi, string clientFile, CountdownEvent waitEvent)
        {
            var changed = false;
            try
            {
                _logger.Debug("Checking file {fileFullName} for changes.", fi.FullName);
                if (!File.Exists(clientFile))
                {
                    _logger.Debug("File {clientFile} not exists local. Mark for copy", clientFile);
                }
                else
                {
                    var fileInfo = new GTFileInfo(new FileInfo(clientFile));
                    if (!IsDifferent(fi, fileInfo)) return false;
                }

                changed = true;
                _toCopy.TryAdd(fi, clientFile);
                AddFileInfo(fi);
                waitEvent.AddCount();
            }
            catch (Exception e)
            {
                _logger.Error("Error checking difference {remotefile} / {localfile} Cause: {message}",
                              fi.FullName, clientFile, e.Message);
                _logger.Debug(e);
            }

            return changed;
        }

        private void CopyFiles(CountdownEvent waitEvent, string name)
        {
            GTGlobalSyncInformation.SendStartCopy();
            var degreeOfParallelism = Environment.ProcessorCount < 4 ? 2 : 4;
            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = degreeOfParallelism };
            // Each entry is signalled in finally, whether it was copied, skipped or failed, which
            // matches the AddCount made when it was marked.
            Parallel.ForEach(_toCopy, parallelOptions, (kvp, _) =>
            {
                Thread.Sleep(10);

                try
                {
                    // Entries ending in this dll are not written but are still reported as
                    // finished; this check is case-sensitive, unlike the one in AddFileInfo.
                    if (!kvp.Value.EndsWith("gt_user_x86e_win64.dll"))
                    {
                        // The restart check runs before the copy, so a restart is flagged even if
                        // the copy then fails.
                        if (ShouldRestartAfterCopy(kvp.Key, SourceHandler.FolderPath, kvp.Value))
                        {
                            Interlocked.Exchange(ref _restartRequired, 1);
                        }

                        CopyFile(kvp.Key.DirectoryName, kvp.Value, kvp.Key);
                    }

                    GTGlobalSyncInformation.SendFinishedFile(kvp.Key.Length, name);
                    _logger.Info("Copied File: {fileFullName}", kvp.Key.FullName);
                }
                catch (Exception e)
                {
                    _logger.Error("Could not copy file: {0}", e);
                }
                finally
                {
                    waitEvent.Signal();
                }
            });
        }

        /// <summary>
        /// Two files differ when their lengths differ or their write times are more than one second
        /// apart. Example: with the same length, a local copy 0.8 s newer is unchanged, while one
        /// 1.5 s apart is changed.
        /// </summary>
        private bool IsDifferent(GTFileInfo remoteFileInfo, GTFileInfo clientFileInfo)
        {
            if (remoteFileInfo.Length != clientFileInfo.Length ||
                Math.Abs((clientFileInfo.LastWriteTimeUtc - remoteFileInfo.LastWriteTimeUtc).TotalSeconds) > 1)
            {
                _logger.Debug("File {0} is different. Mark for copy", remoteFileInfo.FullName);
                return true;
            }

            _logger.Debug("File {0} has not changed.", remoteFileInfo.FullName);
            return false;
        }

        private void ResetLists()
        {
            _toCopy = new ConcurrentDictionary<GTFileInfo, string>();
            DestinationHandler.Clear();
            SourceHandler.Clear();
        }

        /// <summary>
        /// Resolves each source file to a local path inside destRootDir and checks it in parallel,
        /// skipping with a warning any file that resolves outside. Reports the totals after all
        /// threads finish and returns whether any file was marked.
        /// </summary>
        private bool SearchFilesToCopy(
            IEnumerable<GTFileInfo> sourceFiles,
            string sourceRoot,
            string destRootDir,
            string environment,
            CountdownEvent waitEvent,
            string name)
        {
            _logger.Info("Searching for modified files in {environment}", environment);
            bool cadDepotChanged = false;
            var degreeOfParallelism = Environment.ProcessorCount < 4 ? 2 : 4;
            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = degreeOfParallelism };
            Parallel.ForEach(sourceFiles, parallelOptions, (fi, _) =>
            {
                Thread.Sleep(10);

                if (fi == null) return;

                var relativePath = SourceHandler.GetRelative(fi.FullName, sourceRoot);
                if (!GTSyncPathGuard.TryGetContainedPath(destRootDir, relativePath, out var clientFile))
                {
                    _logger.Warn("Ignoring file outside the synchronization destination: {RemoteFile}", fi.FullName);
                    return;
                }

                if (CheckForChanges(fi, clientFile, waitEvent))
                {
                    // Threads only ever set this to true, so the result is true once at least one
                    // file has been marked.
                    cadDepotChanged = true;
                }
            });

            GTGlobalSyncInformation.AddFilesToSync(_sizeToCopy, _filesToCopy, name);
            return cadDepotChanged;
        }

        /// <summary>
        /// A restart is needed when the destination is the control service executable or the file
        /// lies under conf directly below the source root. Example: "conf/a.cfg" and "conf" match,
        /// but "conf.bak/a.cfg" does not.
        /// </summary>
        private static bool ShouldRestartAfterCopy(GTFileInfo sourceFile, string sourceRoot, string destination)
        {
            if (destination.EndsWith(GTAppConsts.ControlServiceExe, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // This assumes FullName begins with the root. For example, root "/env" and file
            // "/env/conf/a.cfg" give "conf/a.cfg"; either separator may follow "conf".
            var relativePath = sourceFile.FullName.Substring(sourceRoot.Length).TrimStart('\\', '/');
            return relativePath.StartsWith("conf\\", StringComparison.OrdinalIgnoreCase)
                   || relativePath.StartsWith("conf/", StringComparison.OrdinalIgnoreCase)
                   || relativePath.Equals("conf", StringComparison.OrdinalIgnoreCase);
        }
        #endregion
    }
}
