/*
 * Names shared by the control and sync services: Windows service names, executable names including
 * update and old copies, and log file names.
 */
namespace Shared.Const;

public class GTAppConsts
{
    public const string LogExtension = ".log";
    
    public const string ControlServiceName = "GENIUS TOOLS Starter Control Service";
    public const string ControlServiceExe = "gardenor_control_service.exe";
    public const string ControlServiceUpdateExe = "gardenor_control_service_update.exe";
    public const string ControlServiceLogName = "gardenor-control-service";
    /// <summary>
    /// Combines the log name with the extension, giving "gardenor-control-service.log".
    /// </summary>
    public const string ControlServiceLog = ControlServiceLogName + LogExtension;
    
    public const string SyncServiceName = "GENIUS TOOLS Starter Sync Service";
    public const string SyncServiceExe = "quamebex.exe";
    public const string SyncServiceUpdateExe = "quamebex_update.exe";
    public const string SyncServiceOldExe = "quamebex_old.exe";
    public const string SyncServiceLogName = "gardenor-sync-service";
    /// <summary>
    /// Gives "gardenor-sync-service.log", the file GTGlobals hands to the log configuration.
    /// </summary>
    public const string SyncServiceLog = SyncServiceLogName + LogExtension;
}
