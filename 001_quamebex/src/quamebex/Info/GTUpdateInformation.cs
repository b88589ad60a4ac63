/*
 * Describes one environment's update state for the server. The env constructor does the same
 * newest-file scan as GTSyncInformation and records the environment name. SendStatus then fills
 * folder count, size, file count and version from the worker's source handler and pushes the
 * object over the status connection.
 */
using quamebex.Const;
using quamebex.Sync.Worker;
using Shared.Info;
using Shared.Connection;

namespace quamebex.Info;

public class GTUpdateInformation : GTUpdateInformationDto
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    public GTUpdateInformation()
    {
    }

    public GTUpdateInformation(string env)
    {
        IterateFiles(env);
        // EnvName is set after the scan and is the argument GetSyncInformation uses. The
        // parameterless constructor leaves it at the base default.
        EnvName = env;
    }

    public void SendStatus(IGTSyncWorker handler, string name)
    {
        GetSyncInformation(handler);
        // The invoke is not guarded, so a failed send propagates to the caller.
        GTGlobals.ConnectionHolder.StatusConnection.DoInvoke(GTConnectionConsts.SendSyncStatusMethod, name, this);
    }

    private void CheckFileTime(string file)
    {
        if (file.EndsWith(GTSyncConsts.FileTreeStructureZip, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        FileInfo fileInfo = new(file);
        if (LastWriteTimeUtc >= fileInfo.LastWriteTimeUtc)
        {
            return;
        }

        LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
        LastWriteFile = fileInfo.FullName;
    }

    private void GetSyncInformation(IGTSyncWorker handler)
    {
        // Set before the try, so the sync time updates even when counting fails. Figures assigned
        // before a failure keep their new values, and later ones keep their old values.
        LastSyncTime = DateTime.UtcNow.ToString();
        try
        {
            Folders = handler.SourceHandler.CountFolders(EnvName);
            TotalSize = handler.SourceHandler.DirSize(EnvName);
            FileCount = handler.SourceHandler.CountFiles(EnvName);
            GeniusToolsVersion = handler.SourceHandler.GetEnvVersion(EnvName);
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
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
            Logger.Error(e);
        }
    }
}
