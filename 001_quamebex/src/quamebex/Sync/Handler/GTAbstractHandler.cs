/*
 * Base class for sync handlers that builds the read side on top of GetFileReader. It joins paths
 * with forward slashes, downloads a file to a local path and parses JSON stored in the first entry
 * of a zip. Environment lists and metadata trees are fetched this way. File and folder operations,
 * streams and timestamps are left to subclasses, and the counting and query methods return zero or
 * empty unless overridden.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using quamebex.Const;
using quamebex.Sync.Worker;
using Newtonsoft.Json;
using NLog;
using Shared.Info;
using Shared.Utils;

namespace quamebex.Sync.Handler
{
    public abstract class GTAbstractHandler : IGTSyncHandler
    {
        protected static readonly NLog.Logger
            Logger = NLog.LogManager.GetCurrentClassLogger();

        protected readonly IGTSyncWorker Worker;

        protected GTAbstractHandler(IGTSyncWorker worker)
        {
            Worker = worker;
        }

        #region Method IGTSyncHandler members

        public abstract void CreateDirectory(string path);
        public abstract void MoveDirectory(string oldPath, string newPath);
        public abstract void DeleteFile(string path);
        public abstract void DeleteFolder(string folder, bool recursive = false);

        public abstract bool DirExists(string path);
        public abstract Stream GetFileReader(string file);


        public abstract void SetTimeAndSecurityContext(string destinationFile, GTFileInfo key);
        public abstract void WriteFile(Stream reader, string destination);

        public virtual string Combine(params string[] folders)
        {
            StringBuilder combined = new StringBuilder();
            combined.Append(folders[0].TrimEnd('/'));
            foreach (string piece in folders.Skip(1))
            {
                combined.Append('/');
                combined.Append(piece);
            }
            return combined.ToString().Replace("\\", "/");
        }

        public virtual long CountFiles(string dirName)
        {
            return 0;
        }

        public virtual long CountFolders(string dirName)
        {
            return 0;
        }

        public virtual long DirSize(string dirName)
        {
            return 0;
        }

        /// <summary>
        /// Checks existence by downloading the whole file to a random temp path. Any exception
        /// counts as missing, and the temp copy is deleted if it was created.
        /// </summary>
        public virtual bool FileExists(string path)
        {
            string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            try
            {
                CopyFromWeb(path, temp);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (File.Exists(temp)) GTFileUtil.DeleteFile(temp);
            }
        }

        public virtual string GenerateSourceFolderPath(string source, string environment)
        {
            return Combine(source, environment);
        }

        public virtual string GetEnvVersion(string env)
        {
            return string.Empty;
        }

        /// <summary>
        /// Downloads the tree zip from the source folder into the local env folder, replacing any
        /// earlier copy, then parses it. Any failure yields null rather than an exception.
        /// </summary>
        public virtual GTMetaData GetMetaData(string sourceFolder, string env)
        {
            try
            {
                string web = Combine(sourceFolder, GTSyncConsts.FileTreeStructureZip);
                string dest = Path.Combine(env, GTSyncConsts.FileTreeStructureZip);

                CopyFromWeb(web, dest);
                return ZipToMetaData(dest);
            }
            catch
            {
                return null;
            }
        }

        public virtual string GetParent(string sourceFolder)
        {
            var uri = new Uri(sourceFolder);
            return uri.AbsoluteUri.Remove(uri.AbsoluteUri.Length - uri.Segments.Last().Length);
        }

        /// <summary>
        /// Cuts off the first sourceRoot.Length characters without checking that fullName starts
        /// with sourceRoot. A separator that follows the root stays on the result.
        /// </summary>
        public virtual string GetRelative(string fullName, string sourceRoot)
        {
            return fullName.Substring(sourceRoot.Length);
        }

        /// <summary>
        /// The downloaded zip is left in the destination folder; the sync job deletes it at the
        /// start of its next pass.
        /// </summary>
        public virtual IEnumerable<string> GetEnvironmentNames(string source, string destination)
        {
            string web = Combine(source, GTSyncConsts.CadDepotStructureZip);
            string temp = Path.Combine(destination, GTSyncConsts.CadDepotStructureZip);
            CopyFromWeb(web, temp);
            return ZipToCadDepotList(temp);
        }

        public virtual IEnumerable<string> GetShareEnvs(string path)
        {
            return new List<string>();
        }

        public virtual Dictionary<string, GTSyncInformationDto> GetSyncEnvInfo(string path)
        {
            return new Dictionary<string, GTSyncInformationDto>();
        }

        protected static IEnumerable<string> ZipToCadDepotList(string zipFile)
        {
            string data = ReadZipFile(zipFile);
            return JsonConvert.DeserializeObject<List<string>>(data);
        }

        protected static GTMetaData ZipToMetaData(string zipFile)
        {
            try
            {
                string data = ReadZipFile(zipFile);
                return JsonConvert.DeserializeObject<GTMetaData>(data);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The reader is opened before the target file is created, so a failed open leaves no empty
        /// file behind.
        /// </summary>
        private void CopyFromWeb(string source, string destFile)
        {
            using (Stream stream = GetFileReader(source))
            using (var dest = File.Create(destFile))
                stream.CopyTo(dest);
        }

        /// <summary>
        /// Only the first entry is read, as text. An archive with no entries makes First throw;
        /// ZipToMetaData turns that into null, while ZipToCadDepotList passes it on.
        /// </summary>
        private static string ReadZipFile(string zipFile)
        {
            using (var zipStream = ZipFile.Open(zipFile, ZipArchiveMode.Read))
            {
                var entry = zipStream.Entries.First();
                using (Stream stream = entry.Open())
                using (var sr = new StreamReader(stream))
                {
                    return sr.ReadToEnd();
                }
            }
        }
        #endregion
    }
}
