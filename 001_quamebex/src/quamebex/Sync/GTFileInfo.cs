/*
 * Holds a plain, settable copy of a file's name, folder, size and time stamps, so file details can
 * be passed around without reading the file system again. It is filled either from a live FileInfo
 * or from stored GTMetaData plus a source folder.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;

namespace quamebex.Sync
{
    public class GTFileInfo
    {
        public string DirectoryName { get; set; }
        public string FullName { get; set; }
        public DateTime LastAccessTime { get; set; }
        public DateTime LastAccessTimeUtc { get; set; }
        public DateTime LastWriteTime { get; set; }
        public DateTime LastWriteTimeUtc { get; set; }
        public long Length { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Reading Length on a FileInfo for a missing file throws FileNotFoundException, so the
        /// file must exist when this runs.
        /// </summary>
        public GTFileInfo(FileInfo info)
        {
            FullName = info.FullName;
            Length = info.Length;
            LastAccessTime = info.LastAccessTime;
            Name = info.Name;
            DirectoryName = info.DirectoryName;
            LastAccessTimeUtc = info.LastAccessTimeUtc;
            LastWriteTime = info.LastWriteTime;
            LastWriteTimeUtc = info.LastWriteTimeUtc;
        }
        /// <summary>
        /// The combine func is provided since GTFileInfo is called from a share and not from the service directly
        /// </summary>
        /// <param name="metaData"></param>
        /// <param name="source"></param>
        /// <param name="combine"></param>
        public GTFileInfo(GTMetaData metaData, string source, Func<string[],string> combine)
        {
            // DirectoryName is set first because FullName is built from it. Example: source
            // D:\s\env and name a.txt pass {D:\s\env, a.txt} to combine. Time stamps are copied as
            // stored, not recomputed.
            DirectoryName = source;
            FullName = combine(new[] { DirectoryName, metaData.Name});
            Length = metaData.Size;
            Name = metaData.Name;
            LastAccessTimeUtc = metaData.LastAccessTimeUtc;
            LastWriteTime = metaData.LastWriteTime;
            LastAccessTime = metaData.LastAccessTime;
            LastWriteTimeUtc = metaData.LastWriteTimeUtc;
        }
    }
}
