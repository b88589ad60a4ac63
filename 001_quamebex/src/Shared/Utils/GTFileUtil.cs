/*
 * Static helpers that walk a directory tree to count its files, folders and bytes, and that write
 * an object as indented JSON packed into a zip. The counters recurse into every subdirectory
 * without catching errors, so an unreadable folder throws. DeleteFile and WriteStructureZip log
 * their errors instead of throwing.
 */
using System.IO.Compression;
using Newtonsoft.Json;
using NLog;
using Formatting=Newtonsoft.Json.Formatting;

namespace Shared.Utils
{
    public static class GTFileUtil
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static long CountFiles(DirectoryInfo d, string fileTreeStructureZip)
        {
            // Excludes files with the given name at every level, ignoring case: a tree with three
            // files plus that zip counts 3.
            FileInfo[] files = d.GetFiles().Where(x => !string.Equals(x.Name, fileTreeStructureZip, StringComparison.CurrentCultureIgnoreCase)).ToArray();
            long fileCount = files.Length;
            DirectoryInfo[] subDirs = d.GetDirectories();
            fileCount += subDirs.Sum(dir => CountFiles(dir, fileTreeStructureZip));
            return fileCount;
        }

        public static long CountFolders(DirectoryInfo d)
        {
            long folders = 0;

            DirectoryInfo[] subDirs = d.GetDirectories();
            folders += subDirs.Length;
            // Counts direct subfolders plus theirs, but not the root itself: a root holding A,
            // which holds B, gives 1 + 1 = 2.
            folders += subDirs.Sum(CountFolders);
            return folders;
        }

        public static void CreateZipFile(string file, string zipFile)
        {
            // Copying into a unique temp folder makes the zip contain just that one file at its
            // top level.
            string tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempPath);
            try
            {
                File.Copy(file, Path.Combine(tempPath, Path.GetFileName(file)));
                // CreateFromDirectory throws if zipFile already exists.
                ZipFile.CreateFromDirectory(tempPath, zipFile);
            }
            finally
            {
                // The temp folder is removed even when the copy or zip fails.
                Directory.Delete(tempPath, true);
            }
        }

        public static void DeleteFile(string file)
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception e)
            {
                Logger.Error("Could not delete file {0}. \nError: {1}", file, e);
            }
        }

        public static long DirSize(DirectoryInfo d)
        {
            FileInfo[] fis = d.GetFiles();
            // Sums file lengths recursively; an empty tree gives 0.
            long size = fis.Sum(fi => fi.Length);
            DirectoryInfo[] dis = d.GetDirectories();
            size += dis.Sum(DirSize);
            return size;
        }

        public static void WriteStructureZip(string rootDir, string fileNameWithoutExtension, object structureData)
        {
            string jsonFile = Path.Combine(rootDir, fileNameWithoutExtension + ".json");
            try
            {
                using (StreamWriter sw = File.CreateText(jsonFile))
                {
                    sw.Write(JsonConvert.SerializeObject(structureData, Formatting.Indented));
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error while writing {0}. Root dir: {1} \nError: {2}", jsonFile, rootDir, e);
                // If the JSON cannot be written, no zip is attempted and any earlier zip is left
                // in place.
                return;
            }

            string zipFile = Path.Combine(rootDir, fileNameWithoutExtension + ".zip");

            try
            {
                if (File.Exists(zipFile))
                {
                    // The old zip is removed first because zip creation refuses an existing
                    // target.
                    DeleteFile(zipFile);
                }
                CreateZipFile(jsonFile, zipFile);
                // The JSON is deleted only after the zip is created; if zipping throws, the JSON
                // file remains.
                DeleteFile(jsonFile);
                Logger.Info("Written {0}", zipFile);
            }
            catch (Exception e)
            {
                Logger.Error("Error while creating {0}. Root dir: {1} \nError: {2}", zipFile, rootDir, e);
            }
        }
    }
}
