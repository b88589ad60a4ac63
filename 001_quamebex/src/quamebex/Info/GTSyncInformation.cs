/*
 * Finds the most recently written file under a directory tree. The path constructor walks the tree
 * recursively and skips files ending in the tree-structure zip name. It keeps the newest
 * LastWriteTimeUtc together with that file's full path.
 */
using Shared.Info;
using quamebex.Const;

namespace quamebex.Info;

public class GTSyncInformation : GTSyncInformationDto
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    public GTSyncInformation()
    {
    }

    public GTSyncInformation(string path)
    {
        IterateFiles(path);
    }

    private void CheckFileTime(string file)
    {
        if (file.EndsWith(GTSyncConsts.FileTreeStructureZip, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        FileInfo fileInfo = new(file);
        // Only a strictly newer time replaces the current one, so on a tie the file found first is
        // kept.
        if (LastWriteTimeUtc >= fileInfo.LastWriteTimeUtc)
        {
            return;
        }

        LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
        LastWriteFile = fileInfo.FullName;
    }

    private void IterateFiles(string path)
    {
        try
        {
            foreach (var file in Directory.GetFiles(path))
            {
                CheckFileTime(file);
            }

            foreach (var dir in Directory.GetDirectories(path))
            {
                IterateFiles(dir);
            }
        }
        catch (Exception e)
        {
            // The catch belongs to one level of the recursion. A directory that cannot be listed
            // stops only its own scan, and the parent goes on with its other subdirectories.
            Logger.Error(e);
        }
    }
}
