/*
 * Builds the service settings as key/value entries. SetDefaults fills baseline values. The
 * constructor reads conf/gt_service_main.cfg and then an optional per-machine file, and validates
 * each read with CheckConfigs, which can also correct some values in place. After loading, the
 * constructor turns on debug logging if asked, decides whether the web API is usable, and derives
 * the static BaseUrl that other code reads. ConfRight and WebApiEnabled record the outcome, so
 * callers should check both after construction.
 */
using Shared.Config;
using Shared.Const;
using Shared.Extensions;
using System.Runtime.Serialization;

namespace quamebex.Config;

using static Shared.Const.GTAppConsts;

[Serializable]
public class GTServiceConfig : GTAbstractConfig
{
    private const string CfgFile = "conf/gt_service_main.cfg";
    /// <summary>
    /// Static, so every instance shares it. It is assigned only when the web API is not switched
    /// off and both the port and the address are filled. If the URL later proves invalid, the value
    /// stays assigned anyway.
    /// </summary>
    public static string BaseUrl { get; internal set; }

    public const string Main = "main",
        Satellite = "satellite",
        ServiceType = "service.type",
        ServiceSyncSource = "service.sync.source",
        ServiceSyncInterval = "service.sync.interval",
        ServiceSyncTime = "service.sync.time",

        ServiceSyncHandler = "service.sync.handler",

        ServiceLicServer = "service.lic.server",

        ServiceUpdateSource = "service.update.source",

        ServiceUpdateHandler = "service.update.handler",

        ServiceRestPort = "service.rest.port",
        ServiceRestBaseAddress = "service.rest.baseaddress",

        ShareSyncInterval = "share.sync.interval",
        ShareSyncTime = "share.sync.time",

        ServiceAddFirewall = "service.add.firewall",

        Debug = "debug",

        PushWhiteList = "service.push.whitelist";

    /// <summary>
    /// Null until set. While it is null, ComputerName falls back to Environment.MachineName.
    /// </summary>
    private static string _computerName;
    /// <summary>
    /// Used to choose the per-machine cfg file and by the main-versus-satellite check in
    /// CheckConfigs. It must therefore be set before an instance is constructed if it is to affect
    /// either of them.
    /// </summary>
    public static string ComputerName
    {
        get => _computerName ?? Environment.MachineName;
        set => _computerName = value;
    }

    /// <summary>
    /// Holds the result of the last read. When the per-machine file exists, its result replaces the
    /// result for the main file.
    /// </summary>
    public readonly bool ConfRight;

    /// <summary>
    /// Lowercases the value before comparing, so "Main" and "MAIN" both count as main.
    /// </summary>
    public bool IsMain => this[ServiceType].ToLower().Equals(Main);

    /// <summary>
    /// Starts true. The constructor clears it when the API is switched off, when the port or
    /// address is empty, or when the built URL is not an absolute http URL.
    /// </summary>
    public readonly bool WebApiEnabled = true;


    protected GTServiceConfig(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

    public GTServiceConfig() : base(Path.GetFullPath(CfgFile))
    {
        string mainCfg = Path.GetFullPath(CfgFile);

        ConfRight = TryReadConfigFile(mainCfg);

        // Example: with ComputerName "SRV01" this resolves conf/gt_service_SRV01.cfg under the
        // current directory.
        string additionalCfg = Path.GetFullPath($"conf/gt_service_{ComputerName}.cfg");

        if (File.Exists(additionalCfg))
            ConfRight = TryReadConfigFile(additionalCfg);


        // Only the exact string "1" enables debug logging. "true" or " 1" do not.
        if (this[Debug] == "1")
        {
            GTGlobals.LogConfiguration.EnableDebugForAllRules();
            Logger.Debug("Debug Logging enabled");
        }

        // Returns before BaseUrl is computed, so BaseUrl keeps whatever value it held before.
        if (this[ServiceUseWebApi] == "0")
        {
            Logger.Info("Web API Usage is disabled.");
            WebApiEnabled = false;
            return;
        }

        if (this[ServiceRestPort].IsEmpty() || this[ServiceRestBaseAddress].IsEmpty())
        {
            Logger.Error("RestPort or Rest BaseAddress are not filled. Web API cannot be started.");
            WebApiEnabled = false;
            return;
        }

        // if URL without scheme is passed, load it with http protocol
        BaseUrl = this[ServiceRestBaseAddress].StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? this[ServiceRestBaseAddress] ?? "" : "http://" + this[ServiceRestBaseAddress] + ":" + this[ServiceRestPort];

        bool validUrl = Uri.TryCreate(BaseUrl, UriKind.Absolute, out Uri uriResult)
                        && uriResult.Scheme == Uri.UriSchemeHttp;
        if (validUrl) return;
        Logger.Error("Web API cannot be startedt. Invalid RestBaseAddress {0}", BaseUrl);
        WebApiEnabled = false;
    }

    /// <summary>
    /// Baseline values: satellite type, both handlers set to FileSync, web API on, and the REST
    /// port and address empty. An empty address makes the constructor disable the web API unless a
    /// cfg file supplies one.
    /// </summary>
    protected override void SetDefaults(string cfgPath)
    {
        this[ServiceType] = Satellite;
        // Walks up from the application base directory through GetParent, Parent and Parent, then
        // appends "caddepot". If any step yields null, an InvalidOperationException is thrown.
        this[ServiceSyncSource] = Path.Combine(Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory)?.Parent?.Parent?.FullName ??
                                               throw new InvalidOperationException("Can not find caddepot"), "caddepot");

        this[ServiceSyncInterval] = "60";
        this[ServiceSyncTime] = "";

        this[ServiceSyncHandler] = FileSync;

        this[ServiceLicServer] = "7766@localhost";

        this[ServiceUpdateHandler] = FileSync;
        this[ServiceUpdateSource] = string.Empty;

        this[ServiceRestPort] = string.Empty;
        this[ServiceRestBaseAddress] = string.Empty;
        this[ServiceEnvWhiteList] = string.Empty;

        this[ShareSyncInterval] = "480";
        this[ShareSyncTime] = "";

        this[Debug] = "0";

        this[ServiceAddFirewall] = "1";

        this[PushWhiteList] = "none";

        this[ServiceUseWebApi] = "1";
    }
    

    /// <summary>
    /// Runs its checks in order and returns false at the first fatal problem. Two problems are
    /// repaired instead of failing: a main service gets the default sync source, and a bad interval
    /// is reset to "60". The default path is recomputed here the same way SetDefaults computes it.
    /// </summary>
    private bool CheckConfigs()
    {
        string caddepot = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory)?.Parent?.Parent?.FullName ??
                          throw new InvalidOperationException("Can not find caddepot");

        string defaultPath = Path.Combine(caddepot, "caddepot");

        if (!this[ServiceType].Equals(Main, StringComparison.OrdinalIgnoreCase)
            && !this[ServiceType].Equals(Satellite, StringComparison.OrdinalIgnoreCase))
        {
            Logger.Error(
                "The value of {0} {1} is not defined well. Use either {2} or {3}. ",
                CfgFile, ServiceType, Main, Satellite);
            return false;
        }

        // Example: ComputerName "SRV01" with base address "localhost" fails, because a main
        // service is expected to be reachable by its own machine name.
        if (IsMain && !this[ServiceRestBaseAddress].Contains(ComputerName, StringComparison.OrdinalIgnoreCase) &&
            this[ServiceRestBaseAddress].Contains("localhost", StringComparison.OrdinalIgnoreCase))
        {
            Logger.Error("It seems, service should be a satellite. But config says main.");
            return false;
        }

        // A satellite whose source is the local default depot would be syncing from its own
        // folder, so this configuration is rejected.
        if (this[ServiceType].ToLower().Equals(Satellite)
            && this[ServiceSyncSource] == defaultPath)
        {
            Logger.Error("Main and Satellite folders must not be equal with service type satellite!");
            return false;
        }

        if (!this[ServiceSyncHandler].Equals(FileSync, StringComparison.OrdinalIgnoreCase)
            && !this[ServiceSyncHandler].Equals(HttpSync, StringComparison.OrdinalIgnoreCase))
        {
            Logger.Error(
                "The value of {0} {1} is not defined well. Use either {2} or {3}. ",
                CfgFile, ServiceSyncHandler, FileSync, HttpSync);
            return false;
        }

        // The source fails when it is empty or does not suit its handler. A main service falls
        // back to the local depot and carries on. A satellite cannot continue and fails.
        if (this[ServiceSyncSource].IsEmpty() || !PathChecker())
        {
            if (this[ServiceType].ToLower().Equals(Main))
            {
                this[ServiceSyncSource] = defaultPath;

                Logger.Error(
                    "{0} {1} is either empty or uses invalid characters. Using local caddepot for generating file list for synchronisation.",
                    CfgFile, ServiceSyncSource);
            }
            else
            {
                Logger.Error("{0} {1} is either empty or uses invalid characters: {2}. Cannot start synchronisation.",
                    CfgFile, ServiceSyncSource, this[ServiceSyncSource]);
                return false;
            }
        }

        // "0" is accepted. Values like "-5" or "abc" are replaced with "60" and the check still
        // passes.
        if (!int.TryParse(this[ServiceSyncInterval], out int result) || result < 0)
        {
            Logger.Error(
                "{0} {1} is invalid (either not an integer or below 0). It is automatically set to 60. ", CfgFile,
                ServiceSyncInterval);
            this[ServiceSyncInterval] = "60";
        }
        return true;
    }

    /// <summary>
    /// For FileSync the source must be a fully qualified path. For HttpSync it must start with the
    /// HttpSync constant. Both comparisons use ==, which is case-sensitive, whereas CheckConfigs
    /// accepts the handler in any casing. A handler value that differs only in case therefore
    /// returns false here.
    /// </summary>
    private bool PathChecker()
    {
        if (this[ServiceSyncHandler] == FileSync)
        {
            if (Path.IsPathFullyQualified(this[ServiceSyncSource]))
            {
                return true;
            }
        }
        else if (this[ServiceSyncHandler] == HttpSync)
        {
            if (this[ServiceSyncSource].StartsWith(HttpSync))
            {
                return true;
            }
        }
        return false;
    }

    private void ReadConfig(string cfgPath)
    {
        ReadConfigFile(cfgPath);
    }

    /// <summary>
    /// Any exception raised while reading or checking is logged and turned into false instead of
    /// propagating. This includes the InvalidOperationException thrown when the depot path cannot
    /// be found.
    /// </summary>
    private bool TryReadConfigFile(string cfgPath)
    {
        try
        {
            this.ReadConfig(cfgPath);
            return this.CheckConfigs();

        }
        catch (Exception e)
        {
            Logger.Error("Cannot read CFG file {0}. \nError: {1}", cfgPath, e);
            return false;
        }
    }
}
