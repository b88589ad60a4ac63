/*
 * Builds a snapshot tree of a folder, in which each node records its name, its directory relative
 * to a root, timestamps and size. A folder node's Data holds nodes for its files and then its
 * subfolders, built recursively with the same root. Filters skip internal, temporary and log files
 * and some backup and results folders. Each node catches its own errors, so a bad entry leaves a
 * partly filled node instead of ending the walk. FullName is left out of the JSON.
 */
using quamebex.Const;
using quamebex.Enums;
using Newtonsoft.Json;
using NLog;

namespace quamebex;

public class GTMetaData
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public GTMetaData()
    {
    }

    /// <summary>
    /// Trims a trailing backslash so GetParent returns the real parent: "C:\Depot\Env\" gets root
    /// "C:\Depot", and the root node's DirectoryName becomes "Env".
    /// </summary>
    public GTMetaData(string path)
        : this(path, GTPathType.Folder, Directory.GetParent(path.TrimEnd('\\')).FullName)
    {
    }

    public GTMetaData(string path, GTPathType type, string rootPath)
    {
        // Any type other than Folder is read as a file.
        switch (type)
        {
            case GTPathType.Folder:
                CreateAsFolder(path, rootPath);
                break;
            default:
                CreateAsFile(path, rootPath);
                break;
        }
    }

    public string DirectoryName { get; set; }

    [JsonIgnore]
    public string FullName { get; set; }

    public DateTime LastAccessTime { get; set; }
    public DateTime LastAccessTimeUtc { get; set; }
    public DateTime LastWriteTime { get; set; }
    public DateTime LastWriteTimeUtc { get; set; }
    public string Name { get; set; }
    public long Size { get; set; }
    public GTPathType Type { get; set; }
    public List<GTMetaData> Data { get; set; } = [];

    public void CreateAsFile(string file, string rootPath)
    {
        try
        {
            var finfo = new FileInfo(file);
            FullName = finfo.FullName;
            Name = Path.GetFileName(file);
            Type = GTPathType.File;
            // Strips the root from the containing folder: the file "C:\Depot\Env\a\x.txt" with
            // root "C:\Depot" gets "Env\a".
            DirectoryName = Path.GetDirectoryName(FullName)?.Replace(rootPath, string.Empty).Trim('\\');
            LastAccessTime = finfo.LastAccessTime;
            LastAccessTimeUtc = finfo.LastAccessTimeUtc;
            LastWriteTime = finfo.LastWriteTime;
            LastWriteTimeUtc = finfo.LastWriteTimeUtc;
            Size = finfo.Length;
        }
        catch (Exception e)
        {
            // Fields set before the exception keep their values; FullName may still be null in the
            // message.
            Logger.Error("Cannot create file {0}. \nError: {1}", FullName, e);
        }
    }

    public void CreateAsFolder(string path, string rootPath)
    {
        try
        {
            // Clearing first means that calling this method again does not duplicate children.
            Data = [];
            var dinfo = new DirectoryInfo(path);
            FullName = dinfo.FullName;
            Name = dinfo.Name;
            Type = GTPathType.Folder;
            // For a folder this includes the folder's own name, so "C:\Depot\Env\a" gets "Env\a",
            // the same value that files inside it get.
            DirectoryName = FullName?.Replace(rootPath, string.Empty).Trim('\\');
            LastAccessTime = dinfo.LastAccessTime;
            LastAccessTimeUtc = dinfo.LastAccessTimeUtc;
            LastWriteTime = dinfo.LastWriteTime;
            LastWriteTimeUtc = dinfo.LastWriteTimeUtc;
            // Folder nodes report size 0; sizes are kept only on file nodes and are not summed
            // upward.
            Size = 0;
            
            // Skips snapshot files, sync locks, the services' own log files, restart markers,
            // temporary and lock files, and files in results folders under gardenor-service-latest. The
            // log checks drop a file only when both the name part and .log match.
            var files = Directory.GetFiles(path).Where(file => File.Exists(file) && !file.Contains(GTSyncConsts.FileTreeStructure, StringComparison.OrdinalIgnoreCase) && !file.Contains(GTSyncConsts.SyncLockFileName, StringComparison.OrdinalIgnoreCase))
                .Where(file => !file.Contains("gardenor-service.", StringComparison.OrdinalIgnoreCase) || !file.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                .Where(file => !file.Contains("gardenor-sync-service.", StringComparison.OrdinalIgnoreCase) || !file.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                .Where(file => !file.Contains("gardenor-control-service.", StringComparison.OrdinalIgnoreCase) || !file.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                .Where(file => !file.EndsWith(".restart", StringComparison.OrdinalIgnoreCase))
                .Where(file => !file.EndsWith("gt_user_x86e_win64.dll", StringComparison.OrdinalIgnoreCase))
                .Where(file => !file.EndsWith("Thumbs.db", StringComparison.OrdinalIgnoreCase))
                .Where(file => !file.EndsWith(".lock", StringComparison.OrdinalIgnoreCase))
                .Where(file => !file.EndsWith("~tmp", StringComparison.OrdinalIgnoreCase))
                .Select(file => new { file, Parent = Path.GetDirectoryName(file)?.TrimEnd('\\') ?? string.Empty })
                .Where(d =>!d.Parent.EndsWith("results", StringComparison.OrdinalIgnoreCase) || !d.Parent.Contains(GTSyncConsts.ServiceLatestDir, StringComparison.OrdinalIgnoreCase))
                .Select(d => d.file);
            
            // The filter query runs lazily here, so the File.Exists checks happen during this
            // loop.
            foreach (var file in files)
            {
                this.Data.Add(new GTMetaData(file, GTPathType.File, rootPath));
            }

            // Folders that match the environment suffixes or the service-results test are left
            // out, together with everything beneath them.
            var subs = Directory.GetDirectories(path).Where(sub => !ExcludedGardenorEnvironmentFolders(sub) && !ExcludedServiceFolders(sub));
            foreach (var sub in subs)
            {
                this.Data.Add(new GTMetaData(sub, GTPathType.Folder, rootPath));
            }
        }
        catch (Exception e)
        {
            // A failure such as an unreadable folder stops this node's listing; children added so
            // far remain, and the parent carries on with its siblings.
            Logger.Error("Cannot create folder {0}. \nError: {1}", FullName, e);
        }
    }

    private static bool ExcludedGardenorEnvironmentFolders(string sub)
    {
        // These are case-sensitive suffix tests on the full path: "D:\Env\OldBackup" is excluded,
        // but "D:\Env\backup" is not.
        return sub.EndsWith("serveronly") || sub.EndsWith("Backup") || sub.EndsWith("BackupBeforeUpgrade") || sub.EndsWith("BackupDefaultAuth");
    }
    
    private static bool ExcludedServiceFolders(string sub)
    {
        // Both parts may appear anywhere in the path, so "results" can be in any segment, even as
        // part of a longer name such as "myresults".
        return sub.Contains(GTSyncConsts.ServiceLatestDir, StringComparison.OrdinalIgnoreCase) && sub.Contains("results", StringComparison.OrdinalIgnoreCase);
    }
}
