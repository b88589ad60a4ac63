/*
 * A worker combines one read handler and one write handler. DoSync runs a sync of one environment
 * and reports success as a bool. RestartRequired exposes a flag that callers can check afterwards.
 */
using quamebex.Info;
using quamebex.Sync.Handler;

namespace quamebex.Sync.Worker;

public interface IGTSyncWorker
{
    IGTSyncWriteHandler DestinationHandler { get; }
    IGTSyncReadHandler SourceHandler { get; }
    bool RestartRequired { get; }
    void CopyFile(string source, string destination, GTFileInfo key);
    /// <summary>
    /// Takes a CountdownEvent, the standard type for waiting until several operations signal
    /// completion.
    /// </summary>
    bool DoSync(string sourceFolder, string environment, CountdownEvent waitEvent, GTUpdateInformation updateInfo, string name);
}
