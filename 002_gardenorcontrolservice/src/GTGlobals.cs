using quamebex.Config;
using quamebex.Connection;
using Shared.Const;
using Shared.Logging;

namespace gardenor_control_service;

/// <summary>
/// Process-wide state of the control service; nothing here is synchronized.
/// </summary>
public static class GTGlobals
{
    public static GTServiceConfig Config { get; set; }
    public static GTConnectionHolder ConnectionHolder { get; set; }
    public static GTLogConfiguration LogConfiguration { get; } = new(GTAppConsts.ControlServiceLog);
    /// <summary>
    /// Stopped components are started again while this holds; StopAsync clears it.
    /// </summary>
    public static bool ShouldRestart { get; set; } = true;
}
