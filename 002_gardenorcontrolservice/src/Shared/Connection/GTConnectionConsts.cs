namespace Shared.Connection;

/// <summary>Central hub client constant method names</summary>
public static class GTConnectionConsts
{
    /// <summary>Main client, Restart method name</summary>
    public const string RestartMethod = "Restart";

    /// <summary>Main client, Stop method name</summary>
    public const string StopMethod = "Stop";

    /// <summary>Main client, Start method name</summary>
    public const string StartMethod = "Start";

    /// <summary>Central hub, Name of GTStatus client</summary>
    public const string StatusEndpoint = "/status";

    /// <summary>Central hub, Name of GTSatInfo client</summary>
    public const string SatInfoEndpoint = "/satInfo";

    /// <summary>Central hub, Name of GTMain client</summary>
    public const string MainEndpoint = "/main";

    /// <summary>Central hub, Name of GTSatellite client</summary>
    public const string SatelliteEndpoint = "/satellite";

    /// <summary>Central hub, Name of Delete method on client</summary>
    public const string DeleteMethod = "Delete";

    /// <summary>Central hub, Name of SyncNow method on client</summary>
    public const string SyncNowMethod = "SyncNow";

    /// <summary>Central hub, Name of SyncSharesNow method on client</summary>
    public const string SyncSharesNowMethod = "SyncSharesNow";

    /// <summary>Central hub, Name of SyncSat method on client</summary>
    public const string SyncSatMethod = "SyncSat";

    /// <summary>Central hub, Name of SyncSatShare method on client</summary>
    public const string SyncSatShareMethod = "SyncSatShare";
    /// <summary>Central hub, Name of SendStatus method on client</summary>
    public const string SendStatusMethod = "SendStatus";

    /// <summary>Central hub, Name of SendSyncStatus method on client</summary>
    public const string SendSyncStatusMethod = "SendSyncStatus";

    /// <summary>Main client, Name of UpdateStatus method</summary>
    public const string UpdateStatusMethod = "UpdateStatus";

    /// <summary>Central hub, Name of SendShutdownInfo method on client</summary>
    public const string SendShutdownInfoMethod = "SendShutdownInfo";

    /// <summary>Central hub, Name of SatStarted method on client.</summary>
    public const string SatStartedMethod = "SatStarted";

    /// <summary>Central hub, Name of DeleteConf method on client.</summary>
    public const string DeleteConfMethod = "DeleteConf";
}
