/*
 * Runs the installed control service in a throwaway service folder and judges its start by what it
 * leaves behind: its log, the netsh_rules.txt file, files moved into unknown/ and the processes
 * running from the folder. Each test builds the folder with Installed, starts the control service
 * with Run and then polls with WaitUntil, because the service does its work in the background.
 */
namespace Backend.Tests;

/// <summary>The installed control service as its host runs it: firewall rule, supervision, updates and hand-over.</summary>
public class SupervisionTests
{
    /// <summary>
    /// File name of the services/ entry that Installed writes; the entry's text names quamebex.exe
    /// as the program behind it.
    /// </summary>
    private const string SyncService = "GENIUS TOOLS Starter Sync Service";

    /// <summary>
    /// Port 5080 is in range and must get an add rule; 99999 is above the TCP limit of 65535, so no
    /// add rule is expected and the log must report the invalid port instead.
    /// </summary>
    [Theory]
    [InlineData("5080", true)]
    [InlineData("99999", false)]
    public void StartSetsTheFirewallRuleForAValidPort(string port, bool ruleAdded)
    {
        using var folder = Installed($"service.type=main\nservice.rest.baseaddress=127.0.0.1\nservice.rest.port={port}\n");

        folder.Run("gardenor_control_service.exe");

        // The test takes "Skipping start" in the log as the point where the firewall work is done
        // and the rules file can be read.
        ServiceFolder.WaitUntil(() => folder.Log("gardenor-control-service.log").Contains("Skipping start"));
        var rules = File.ReadAllText(Path.Combine(folder.Service, "netsh_rules.txt"));
        Assert.Contains("delete rule name=GENIUS TOOLS Starter Control Service", rules);
        // The space after the port keeps a longer port that only begins with the same digits from
        // matching.
        Assert.Equal(ruleAdded, rules.Contains(
            $"add rule name=GENIUS TOOLS Starter Control Service protocol=TCP dir=in localport={port} "));
        // The old rule must be deleted before any rule is added, so the file starts with the
        // delete command.
        Assert.StartsWith("advfirewall firewall delete rule", rules);
        Assert.Equal(!ruleAdded, folder.Log("gardenor-control-service.log").Contains($"Invalid port '{port}'"));
    }

    [Fact]
    public void UnsignedSyncServiceAndUpdateAreMovedAsideNotRun()
    {
        using var folder = Installed();
        // A copy of the sync program named as its update; both copies are expected to fail the
        // signature check.
        File.Copy(Path.Combine(folder.Service, "quamebex.exe"), Path.Combine(folder.Service, "quamebex_update.exe"));

        folder.Run("gardenor_control_service.exe");

        ServiceFolder.WaitUntil(() => folder.Log("gardenor-control-service.log").Contains("Skipping start"));
        // Failing files are moved into unknown/ rather than deleted, and nothing from them may be
        // running.
        Assert.True(File.Exists(Path.Combine(folder.Service, "unknown", "quamebex.exe")));
        Assert.True(File.Exists(Path.Combine(folder.Service, "unknown", "quamebex_update.exe")));
        Assert.False(File.Exists(Path.Combine(folder.Service, "quamebex.exe")));
        Assert.Contains("Signature check failed for quamebex_update.exe", folder.Log("gardenor-control-service.log"));
        Assert.Empty(folder.Processes("quamebex.exe"));
    }

    /// <summary>
    /// With true, a .restart marker is the cause; with false, the missing services entry is the
    /// cause.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void RestartMarkerOrUnregisteredSyncServiceHandsOverToTheUpdater(bool registered)
    {
        using var folder = Installed(register: registered);
        // Each case has one cause, so one updater and one line of restarts.
        var marker = registered ? folder.Write(".restart", string.Empty) : null;

        var first = folder.Run("gardenor_control_service.exe");

        // The first instance must exit within 30 seconds, and exactly one new instance must then
        // be running in its place.
        Assert.True(first.WaitForExit(30000));
        ServiceFolder.WaitUntil(() => folder.Processes("gardenor_control_service.exe").Length == 1);
        // File.Exists(null) is false, so this check always passes in the unregistered case.
        Assert.False(File.Exists(marker));
        // Every file beginning with gardenor-control-service is read, so the message counts in
        // whichever of them holds it.
        ServiceFolder.WaitUntil(() => string.Concat(Directory.GetFiles(folder.Service, "gardenor-control-service*")
            .Select(File.ReadAllText)).Contains(registered ? "Restart marker detected" : "is not registered"));
    }

    /// <summary>An installed main folder whose sync service is registered and not running.</summary>
    private static ServiceFolder Installed(string config = null, bool register = true)
    {
        var folder = config == null ? new ServiceFolder(HubTests.MainConfig()) : new ServiceFolder(config);
        folder.Install();
        if (register)
        {
            folder.Write($"services/{SyncService}", "quamebex.exe");
        }

        return folder;
    }
}
