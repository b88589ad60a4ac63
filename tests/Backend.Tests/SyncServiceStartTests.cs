/*
 * Tests the sync service's start in-process: reading the config from conf/, its checks and
 * repairs, and a licence checkout. Each test makes a fresh ServiceFolder, which also becomes the
 * working directory, and calls LoadConfig so that GTGlobals holds the config. The licence test
 * also writes the licence client beside the test assembly and routes NLog into memory to read what
 * the manager logged.
 */
using quamebex;
using quamebex.Config;
using NLog;
using quamebex.Lics;

namespace Backend.Tests;

/// <summary>The sync service's start: the config, its rules and checks, and the licence session.</summary>
public class SyncServiceStartTests
{
    [Fact]
    public void ConfigReadsMainFileThenMachineOverride()
    {
        // The line starting with ";" must not count, the unknown key must be dropped and the empty
        // licence server must fall back to 7766@localhost.
        using var folder = new ServiceFolder(
            "service.type=main\n" +
            "service.rest.baseaddress=127.0.0.1\n" +
            "service.rest.port=5080\n" +
            ";service.sync.interval=5\n" +
            "unknown.key=1\n" +
            "service.lic.server=\n" +
            "service.sync.interval=15\n" +
            "service.environment.whitelist=env1\n");
        // The machine file is named after GTServiceConfig.ComputerName; it raises the interval
        // from 15 to 30 and blanks the whitelist, so an empty override still wins.
        folder.Write($"conf/gt_service_{GTServiceConfig.ComputerName}.cfg",
            "service.sync.interval=30\nservice.environment.whitelist=\n");

        var config = folder.LoadConfig();

        Assert.True(config.ConfRight);
        Assert.True(config.IsMain);
        Assert.Equal("30", config["service.sync.interval"]);
        Assert.Equal("7766@localhost", config["service.lic.server"]);
        Assert.Equal(string.Empty, config["service.environment.whitelist"]);
        Assert.False(config.ContainsKey("unknown.key"));
        Assert.Equal("http://127.0.0.1:5080", GTServiceConfig.BaseUrl);
    }

    /// <summary>
    /// The cases in order: an unknown type, a host name given as the address, a satellite with no
    /// source, a satellite with a relative source, and an ftp handler.
    /// </summary>
    [Theory]
    [InlineData("service.type=primary\n")]
    [InlineData("service.type=main\nservice.rest.baseaddress=localhost\nservice.rest.port=5080\n")]
    [InlineData("service.type=satellite\n")]
    [InlineData("service.type=satellite\nservice.sync.source=relative/caddepot\n")]
    [InlineData("service.type=main\nservice.sync.handler=ftp\n")]
    public void ConfigChecksRefuseABadConfig(string cfg)
    {
        using var folder = new ServiceFolder(cfg);

        Assert.False(folder.LoadConfig().ConfRight);
    }

    [Fact]
    public void ConfigChecksRepairMainSourceAndInterval()
    {
        // These faults are expected to be repaired rather than refused: the interval -4 becomes 60
        // and the relative source becomes an absolute path ending in caddepot.
        using var folder = new ServiceFolder(
            "service.type=main\nservice.sync.source=relative\nservice.sync.interval=-4\nservice.use.webapi=0\n");

        var config = folder.LoadConfig();

        Assert.True(config.ConfRight);
        Assert.False(config.WebApiEnabled);
        Assert.Equal("60", config["service.sync.interval"]);
        Assert.True(Path.IsPathFullyQualified(config["service.sync.source"]));
        Assert.EndsWith("caddepot", config["service.sync.source"]);
    }

    [Fact]
    public void LicenceCheckoutIsRefused()
    {
        using var folder = new ServiceFolder();
        // The config comes first so that the manager uses its licence server, and that server is
        // expected not to answer.
        folder.LoadConfig();
        ExtractLicenceClient();
        var log = new NLog.Targets.MemoryTarget();
        // All NLog output goes to memory, so the test can find the line about the failed
        // connection.
        LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().WriteTo(log));

        var manager = new GTLicenseManager(true);

        Assert.False(manager.CheckOutLicense());
        Assert.False(GTLicenseManager.HasLicense);
        Assert.Contains(log.Logs, line => line.EndsWith("Cannot connect to a license server"));
        GTLicenseManager.UnLoad();
    }

    /// <summary>Puts the licence client beside the assembly, as the service's StartAsync does.</summary>
    internal static void ExtractLicenceClient()
    {
        try
        {
            // The embedded licence client is written into the test assembly's directory under
            // GTLicenseManager.DllName.
            GTResourceExtractor.Extract(quamebex.Properties.Resources.gt_user_x86e_win64,
                AppContext.BaseDirectory, GTLicenseManager.DllName);
        }
        catch (AccessViolationException)
        {
            // no signature on this machine; the file is written all the same
        }
    }
}
