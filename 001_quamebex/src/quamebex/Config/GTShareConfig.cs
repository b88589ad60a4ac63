/*
 * Settings for a single share, read from the cfg file whose path is passed in. Defaults derive the
 * share name from the file name. After reading, the file-sync handler setting selects a sync
 * worker built from file system handlers. Other handler values leave ShareSyncWorker null, whereas
 * GetShareWorker throws for them.
 */
using System.Runtime.Serialization;
using quamebex.Sync.Handler;
using quamebex.Sync.Worker;
using Newtonsoft.Json;
using Shared.Config;

namespace quamebex.Config;

using static Shared.Const.GTAppConsts;

[Serializable]
public class GTShareConfig : GTAbstractConfig
{
    public const string ServiceShareName = "service.share.name", ServiceSatShare = "service.satellite.share", ServiceSyncHandler = "service.share.handler";

    /// <summary>
    /// Excluded from JSON, so a deserialized share config has no worker until one is assigned.
    /// </summary>
    [JsonIgnore]
    public IGTSyncWorker ShareSyncWorker { get; set; }

    protected GTShareConfig(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

    public GTShareConfig(string cfgPath) : base(cfgPath)
    {
        // The file is read before SetShareWorker so that the worker choice reflects the handler
        // value from the file, not just the default.
        this.ReadConfigFile(cfgPath);

        SetShareWorker();

    }

    protected override void SetDefaults(string cfgPath)
    {
        // Takes the last segment after the underscores. Example: "share_site_projects.cfg" becomes
        // "projects". A name with no underscore is used whole.
        this[ServiceShareName] = Path.GetFileNameWithoutExtension(cfgPath).Split('_').Last();
        this[ServiceSatShare] = String.Empty;
        this[ServiceEnvWhiteList] = String.Empty;
        this[ServiceSyncHandler] = FileSync;

    }

    /// <summary>
    /// Builds a new worker on each call rather than returning ShareSyncWorker. Any handler other
    /// than FileSync, in any casing, throws ArgumentException.
    /// </summary>
    public IGTSyncWorker GetShareWorker()
    {
        return this[ServiceSyncHandler].Equals(FileSync, StringComparison.OrdinalIgnoreCase) ? 
            new GTSyncWorker<GTFileSystemHandler, GTFileSystemHandler>() : 
            throw new ArgumentException("service.share.handler is invalid");
    }

    private void SetShareWorker()
    {
        if (this[ServiceSyncHandler].Equals(FileSync, StringComparison.OrdinalIgnoreCase))
            ShareSyncWorker = new GTSyncWorker<GTFileSystemHandler, GTFileSystemHandler>();
    }
}
