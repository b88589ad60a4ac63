/*
 * String constants for route paths, which begin with a slash, and for bare method names. They are
 * kept in one shared class so that every side of a connection refers to identical strings.
 */
namespace Shared.Connection;

public static class GTConnectionConsts
{
    /// <summary>
    /// Endpoint values are relative paths. Method values carry no slash and are matched as plain
    /// names.
    /// </summary>
    public const string StatusEndpoint = "/status",
        SatInfoEndpoint = "/satInfo",
        MainEndpoint = "/main",
        SatelliteEndpoint = "/satellite",
        RestartMethod = "Restart",
        StopMethod = "Stop",
        StartMethod = "Start",
        DeleteMethod = "Delete",
        SyncNowMethod = "SyncNow",
        SyncSharesNowMethod = "SyncSharesNow",
        SyncSatMethod = "SyncSat",
        SyncSatShareMethod = "SyncSatShare",
        SendStatusMethod = "SendStatus",
        SendSyncStatusMethod = "SendSyncStatus",
        UpdateStatusMethod = "UpdateStatus",
        SendShutdownInfoMethod = "SendShutdownInfo",
        SatStartedMethod = "SatStarted",
        DeleteConfMethod = "DeleteConf";
}
