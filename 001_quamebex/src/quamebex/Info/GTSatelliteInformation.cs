/*
 * Builds the status snapshot a satellite sends to the server: process start time in UTC, assembly
 * version, license server, the .cfg files in the conf folder, and per-environment sync figures.
 * The parameterless constructor describes this machine. It scans each subdirectory of the CAD
 * depot as an environment and looks up the Windows share that exposes the depot. The share
 * constructor describes a passive share instead: it takes the name and path from the share config,
 * copies the share's settings into Configuration, and gets the environment figures from the
 * share's destination handler. SendStatus pushes the whole object to the server under Name.
 */
using System.Diagnostics;
using System.Management;
using quamebex.Config;
using quamebex.Const;
using Shared.Info;
using Shared.Utils;
using Shared.Connection;

namespace quamebex.Info;

public class GTSatelliteInformation : GTSatelliteInformationDto
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public GTSatelliteInformation()
    {
        // The process start time, converted to UTC and formatted with the current culture.
        LastStarted = Process.GetCurrentProcess().StartTime.ToUniversalTime().ToString();
        // Null when the assembly name carries no version.
        Version = typeof(GTStarterSyncService).Assembly.GetName().Version?.ToString();
        LicenseServer = GTGlobals.Config["service.lic.server"];
        LastShutdown = string.Empty;
        ShutdownReason = string.Empty;
        LastSyncTime = string.Empty;
        Name = GTServiceConfig.ComputerName;
        Configuration = new GTServiceConfig();
        InitConfig();
        EnvInfo = [];

        // Each top-level subdirectory of the depot is one environment, keyed by its full path. The
        // GTSyncInformation constructor first scans the tree for the newest file, and then the
        // initializer fills in the counts.
        foreach (var env in Directory.GetDirectories(GTGlobals.CadDepot))
        {
            GTSyncInformation syncInfo = new(env)
            {
                Folders = GTFileUtil.CountFolders(new DirectoryInfo(env)),
                TotalSize = GTFileUtil.DirSize(new DirectoryInfo(env)),
                FileCount = GTFileUtil.CountFiles(new DirectoryInfo(env), GTSyncConsts.FileTreeStructureZip),
                GeniusToolsVersion = GetEnvVersion(env),
                ChangedFiles = 0,
                ErrorCount = 0
            };

            EnvInfo.Add(env, syncInfo);
        }

        // Compared case-insensitively with the main value; any other service type is reported as
        // an active satellite.
        ServiceType = string.Equals(Configuration[GTServiceConfig.ServiceType], GTServiceConfig.Main, StringComparison.OrdinalIgnoreCase) ? "Main" : "Active satellite";
        NetShareName = GetNetShare();
        NetSharePath = GTGlobals.CadDepot;
    }

    public GTSatelliteInformation(GTShareConfig share)
    {
        LastStarted = Process.GetCurrentProcess().StartTime.ToUniversalTime().ToString();
        Version = typeof(GTStarterSyncService).Assembly.GetName().Version?.ToString();
        LicenseServer = GTGlobals.Config["service.lic.server"];
        LastShutdown = string.Empty;
        ShutdownReason = string.Empty;
        LastSyncTime = string.Empty;
        // For a share, Name and NetShareName both come from the share name setting.
        Name = share[GTShareConfig.ServiceShareName];

        NetShareName = share[GTShareConfig.ServiceShareName];
        NetSharePath = share[GTShareConfig.ServiceSatShare];
        Configuration = new GTServiceConfig();
        InitConfig();
        // Overrides the values loaded into Configuration so the server sees the share's type, sync
        // handler and environment whitelist rather than the service's.
        Configuration[GTServiceConfig.ServiceType] = "share";
        Configuration[GTShareConfig.ServiceSyncHandler] = share[GTShareConfig.ServiceSyncHandler];
        Configuration[GTServiceConfig.ServiceEnvWhiteList] = share[GTShareConfig.ServiceEnvWhiteList];

        ServiceType = "Passive satellite";
        // Environment figures for the share are read through its destination handler for the share
        // path, not by scanning the local depot.
        EnvInfo = share.ShareSyncWorker.DestinationHandler.GetSyncEnvInfo(share[GTShareConfig.ServiceSatShare]);
    }

    public void SendStatus()
    {
        Logger.Info("Send satellite status");
        // Not wrapped in try/catch, so a failed call propagates to the caller.
        GTGlobals.ConnectionHolder.StatusConnection.DoInvoke(GTConnectionConsts.SendStatusMethod, Name, this);
    }

    private static string GetEnvVersion(string env)
    {
        // The environment's version is the file version of software\GARDENOR.exe inside it. An
        // empty string means the executable is absent.
        var softwarePath = Path.Combine(env, "software", "GARDENOR.exe");

        return File.Exists(softwarePath) ? FileVersionInfo.GetVersionInfo(softwarePath).FileVersion : string.Empty;
    }

    private static string GetNetShare()
    {
        using ManagementClass win32Share = new("Win32_Share");
        // Enumerates Windows shares through WMI and returns the UNC path of the first share whose
        // path equals the depot. Trailing backslashes are ignored and case does not matter, so a
        // share on "D:\Depot" matches a depot of "D:\Depot\".
        using var shares = win32Share.GetInstances();
        foreach (var o in shares)
        {
            var s = (ManagementObject)o;
            if (string.Equals(s["Path"].ToString()?.TrimEnd('\\'), GTGlobals.CadDepot.TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase))
            {
                return $@"\\{GTServiceConfig.ComputerName}\{s["Name"]}";
            }
        }

        // A fixed text instead of null, so the status shows it as is.
        return "Net Share not found";
    }

    private void InitConfig()
    {
        // Rebuilt on each call: it maps each file name ending in ".cfg" in the "conf" folder to
        // that file's UTC creation time. The folder path is resolved against the current working
        // directory, and the suffix check is case-sensitive.
        Cfgs = [];

        foreach (var confPath in Directory.GetFiles(Path.GetFullPath("conf")).Where(confPath =>
                     confPath.EndsWith(".cfg")))
        {
            Cfgs.Add(Path.GetFileName(confPath), File.GetCreationTimeUtc(confPath).ToString());
        }
    }
}
