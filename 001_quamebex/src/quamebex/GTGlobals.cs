/*
 * Static state for the whole sync service process: configuration, connection holder, license
 * manager, a stop callback, a log configuration bound to the sync log file, and lists of
 * environments being synced and of satellite shares.
 */
using quamebex.Config;
using quamebex.Connection;
using quamebex.Lics;
using Shared.Const;
using Shared.Logging;

namespace quamebex;

public static class GTGlobals
{
    public static string CadDepot { get; set; }
    public static GTServiceConfig Config { get; set; }
    public static GTConnectionHolder ConnectionHolder { get; set; }
    public static Action<int> DoStop { get; set; }
    public static GTLogConfiguration LogConfiguration { get; } = new(GTAppConsts.SyncServiceLog);
    public static List<string> EnvironmentsAtSync { get; set; } = [];
    // ReSharper disable once InconsistentNaming
    public static GTLicenseManager LicenseManager { get; set; }
    public static List<GTShareConfig> SatelliteShares { get; set; } = [];
}
