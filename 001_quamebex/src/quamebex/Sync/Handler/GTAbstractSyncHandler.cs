/*
 * Shared base for the source and destination sides of a sync. It owns one handler of type H, built
 * with the worker, and collects the folders and files of a metadata tree into lists that the
 * worker reads and clears between runs. Path joining and parent lookup are passed to that handler,
 * and GetRoot needs FolderPath to be set first.
 */
using System;
using System.Collections.Generic;
using quamebex.Enums;
using quamebex.Sync.Worker;

namespace quamebex.Sync.Handler
{
    public abstract class GTAbstractSyncHandler<H>
        where H : IGTSyncHandler
    {
        protected readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        protected readonly H Handler;

        protected GTAbstractSyncHandler(IGTSyncWorker worker)
        {
            // H needs a public constructor that accepts the worker; otherwise Activator throws
            // when the handler is built.
            Handler = (H)Activator.CreateInstance(typeof(H), worker);
            Directories = new List<string>();
            Files = new List<GTFileInfo>();
        }

        #region Properties

        public List<string> Directories { get; set; }
        public List<GTFileInfo> Files { get; set; }
        public string FolderPath { get; set; }

        #endregion

        protected void GetAllFilesAndFolders(GTMetaData metaData, string source, string root)
        {
            if (!GTSyncPathGuard.IsSafePathSegment(metaData.Name))
            {
                Logger.Warn("Ignoring metadata entry with an unsafe path segment: {Name}", metaData.Name);
                return;
            }

            string path = Combine(source, metaData.Name);

            // These suffixes use backslashes, so the path is compared with either separator as a
            // backslash.
            string backslashPath = path.Replace('/', '\\');
            if (backslashPath.EndsWith("configuration\\database\\Backup", StringComparison.OrdinalIgnoreCase) ||
                backslashPath.EndsWith("configuration\\database\\BackupBeforeUpgrade", StringComparison.OrdinalIgnoreCase) ||
                backslashPath.EndsWith("configuration\\database\\BackupDefaultAuth", StringComparison.OrdinalIgnoreCase))
            {
                // Returning here skips the backup folder and everything below it, so none of it is
                // listed or synced.
                return;
            }

            // Replace removes every occurrence of root, not only a leading one, before the slashes
            // at both ends are trimmed.
            Directories.Add(path.Replace(root, string.Empty).Trim('/').Trim('\\'));

            foreach (GTMetaData newData in metaData.Data)
            {
                if (!GTSyncPathGuard.IsSafePathSegment(newData.Name))
                {
                    Logger.Warn("Ignoring metadata entry with an unsafe path segment: {Name}", newData.Name);
                }
                else if (newData.Type == GTPathType.File)
                    Files.Add(new GTFileInfo(newData, path, Combine));
                else
                    GetAllFilesAndFolders(newData, path, root);
            }
        }

        #region Public Methods

        /// <summary>
        ///     Clears all lists.
        /// </summary>
        public void Clear()
        {
            Directories.Clear();
            Files.Clear();
        }

        public string Combine(params string[] folders)
        {
            return Handler.Combine(folders);
        }

        public string GetParent(string folder)
        {
            return Handler.GetParent(folder);
        }

        public string GetRoot()
        {
            return GetParent(FolderPath);
        }

        #endregion
    }
}
