/*
 * Drive the main's file watching on a temporary depot or service folder and wait for its effects.
 * These are the structure zips of the depot and of each environment, the push of depot changes to
 * a satellite share filtered by its environment whitelist, SyncNow sent only for folders on the
 * push whitelist, and a service folder watcher that skips logs and results but marks a restart
 * after a conf change. Tests that set GTGlobals state reset it in finally blocks.
 */
using gardenor_control_service.Connection;
using Microsoft.AspNetCore.SignalR.Client;
using quamebex;
using quamebex.Config;
using quamebex.Connection;
using quamebex.FileWatcher;
using quamebex.Lics;

namespace Backend.Tests;

/// <summary>What the main does while files change.</summary>
public class MainFileJobTests
{
    [Fact]
    public void DepotAndEnvironmentStructureZipsFollowChanges()
    {
        using var folder = new ServiceFolder();
        folder.LoadConfig();
        var file = folder.Write("env1/sub/a.txt", "a", folder.Depot);
        folder.Write("env2/b.txt", "b", folder.Depot);
        var env1Zip = Path.Combine(folder.Depot, "env1", "gardenor_filetree_structure.zip");
        var depotZip = Path.Combine(folder.Depot, "gardenor_caddepot_structure.zip");
        // old.txt exists before the watcher starts, so it appears in the first environment zip,
        // and its later rename has to remove it.
        folder.Write("env1/old.txt", "o", folder.Depot);
        // Disposed before its thread has made the file watcher.
        new GTCadDepotWatcher(folder.Depot).Dispose();

        using var watcher = new GTCadDepotWatcher(folder.Depot);

        // Read without waiting: the depot zip must already exist once the watcher's constructor
        // has returned.
        var depotList = ServiceFolder.ReadZip(depotZip);
        Assert.Contains("env1", depotList);
        Assert.Contains("env2", depotList);
        ServiceFolder.WaitUntil(() => ServiceFolder.ReadZip(env1Zip).Contains("a.txt")
                                      && File.Exists(Path.Combine(folder.Depot, "env2", "gardenor_filetree_structure.zip")));
        Thread.Sleep(1000);

        File.AppendAllText(file, "more text");
        // a.txt held the one byte "a", and appending the nine bytes of "more text" gives the Size
        // of 10 the zip must show.
        ServiceFolder.WaitUntil(() => ServiceFolder.ReadZip(env1Zip).Contains("\"Size\": 10"));
        // The new name also stands earlier in the path.
        File.Move(Path.Combine(folder.Depot, "env1", "old.txt"), Path.Combine(folder.Depot, "env1", "env1"));
        ServiceFolder.WaitUntil(() => !ServiceFolder.ReadZip(env1Zip).Contains("old.txt"));
        Directory.CreateDirectory(Path.Combine(folder.Depot, "env3"));
        ServiceFolder.WaitUntil(() => ServiceFolder.ReadZip(depotZip).Contains("env3"));
        // Moving env2 out of the depot into the folder root has to drop it from the depot list.
        Directory.Move(Path.Combine(folder.Depot, "env2"), Path.Combine(folder.Root, "env2"));
        ServiceFolder.WaitUntil(() => !ServiceFolder.ReadZip(depotZip).Contains("env2"));
    }

    [Fact]
    public void SharePushMirrorsEveryEventAndDropsEnvironmentsOffTheWhitelist()
    {
        using var folder = new ServiceFolder();
        folder.LoadConfig();
        SyncServiceStartTests.ExtractLicenceClient();
        GTGlobals.LicenseManager = new GTLicenseManager(false);
        var share = Path.Combine(folder.Root, "share");
        // The share already holds env2, which is off the whitelist, so the push is expected to
        // remove it while it copies env1.
        folder.Write("env2/b.txt", "b", share);
        folder.Write("env1/keep.txt", "keep", folder.Depot);
        folder.Write("env2/b.txt", "b", folder.Depot);
        var cfg = folder.Write("conf/gt_service_share_nas.cfg",
            $"service.satellite.share={share}\nservice.environment.whitelist=env3, env1\n");
        GTGlobals.SatelliteShares.Add(new GTShareConfig(cfg));
        var env = Path.Combine(folder.Depot, "env1");
        var copy = Path.Combine(share, "env1");

        try
        {
            using var watcher = new GTCadDepotWatcher(folder.Depot);
            ServiceFolder.WaitUntil(() => !Directory.Exists(Path.Combine(share, "env2")) && Directory.Exists(copy));
            Thread.Sleep(1000);

            Directory.CreateDirectory(Path.Combine(env, "new"));
            ServiceFolder.WaitUntil(() => Directory.Exists(Path.Combine(copy, "new")));
            folder.Write("new/a.txt", "created", env);
            ServiceFolder.WaitUntil(() => File.Exists(Path.Combine(copy, "new", "a.txt")));
            Thread.Sleep(1500);
            File.AppendAllText(Path.Combine(env, "new", "a.txt"), " and changed");
            ServiceFolder.WaitUntil(() => File.ReadAllText(Path.Combine(copy, "new", "a.txt")) == "created and changed");
            Thread.Sleep(1500);
            File.Move(Path.Combine(env, "new", "a.txt"), Path.Combine(env, "new", "b.txt"));
            ServiceFolder.WaitUntil(() => File.Exists(Path.Combine(copy, "new", "b.txt"))
                                          && !File.Exists(Path.Combine(copy, "new", "a.txt")));
            Thread.Sleep(1500);
            File.Delete(Path.Combine(env, "new", "b.txt"));
            ServiceFolder.WaitUntil(() => !File.Exists(Path.Combine(copy, "new", "b.txt")));

            // Once every event is mirrored, no .syncLock file may remain in the share copy.
            ServiceFolder.WaitUntil(() => !File.Exists(Path.Combine(copy, ".syncLock")));
        }
        finally
        {
            // SatelliteShares is global, so the share is removed even when an assertion fails.
            GTGlobals.SatelliteShares.Clear();
        }
    }

    [Fact]
    public async Task PushWhitelistSendsSyncNowOnlyForItsFolders()
    {
        // Only folders named software are on the push whitelist.
        using var folder = new ServiceFolder(HubTests.MainConfig() + "service.push.whitelist=software\n");
        folder.LoadConfig();
        folder.Write("env1/software/tool.txt", "1", folder.Depot);
        folder.Write("env1/data/data.txt", "1", folder.Depot);
        var hubs = new GTConnectionController();
        // The test expects SyncNow to reach the client below through this main holder, which is
        // connected to the test's own hub host.
        GTGlobals.ConnectionHolder = new GTConnectionHolder(true);
        var syncNow = 0;
        var satellite = HubTests.KeyedClient("/satellite");
        satellite.On("SyncNow", () => syncNow++);
        await satellite.StartAsync();
        var envZip = Path.Combine(folder.Depot, "env1", "gardenor_filetree_structure.zip");

        try
        {
            using (new GTCadDepotWatcher(folder.Depot))
            {
                ServiceFolder.WaitUntil(() => File.Exists(envZip));
                Thread.Sleep(1000);
                File.AppendAllText(Path.Combine(folder.Depot, "env1", "data", "data.txt"), "22");
                // data.txt grows from "1" to "122", so the zip shows Size 3 once the change is
                // seen. SyncNow must still be 0 a second later because data is not on the
                // whitelist.
                ServiceFolder.WaitUntil(() => ServiceFolder.ReadZip(envZip).Contains("\"Size\": 3"));
                Thread.Sleep(1000);
                Assert.Equal(0, syncNow);

                File.AppendAllText(Path.Combine(folder.Depot, "env1", "software", "tool.txt"), "22");
                // The same kind of change under software sends exactly one SyncNow.
                ServiceFolder.WaitUntil(() => syncNow == 1);
            }
        }
        finally
        {
            GTGlobals.ConnectionHolder.CloseConnections();
            // Cleared so that later tests do not find the closed holder.
            GTGlobals.ConnectionHolder = null;
            hubs.Stop();
        }
    }

    [Fact]
    public void ServiceFolderIgnoresItsOwnLogsAndMarksARestartAfterAConfChange()
    {
        using var folder = new ServiceFolder();
        folder.LoadConfig();
        var zip = Path.Combine(folder.Service, "gardenor_filetree_structure.zip");
        var handler = new GTFileEventHandler(folder.Service + Path.DirectorySeparatorChar);
        ServiceFolder.WaitUntil(() => File.Exists(zip));
        // The zip's write time is the baseline: writing a log and a results file must leave it
        // unchanged for three seconds.
        var written = File.GetLastWriteTimeUtc(zip);

        folder.Write("gardenor-sync-service.log", "log line");
        folder.Write("results/gardenor_satellite_info_sat1.json", "{}");
        Thread.Sleep(3000);
        Assert.Equal(written, File.GetLastWriteTimeUtc(zip));

        folder.Write("conf/gt_service_share_nas.cfg", "service.satellite.share=/srv/share\n");
        ServiceFolder.WaitUntil(() => ServiceFolder.ReadZip(zip).Contains("gt_service_share_nas.cfg"));
        // The restart mark is not written together with the zip but later, so the wait below gets
        // the wider limit of 75.
        Assert.False(File.Exists(Path.Combine(folder.Service, ".restart")));
        ServiceFolder.WaitUntil(() => File.Exists(Path.Combine(folder.Service, ".restart")), 75);
        handler.Stop();
        handler.Dispose();
    }
}
