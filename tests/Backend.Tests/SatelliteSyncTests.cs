/*
 * Build a satellite's service folder beside a main's folders and run the satellite side against
 * them. Covered are the self-update through GTSyncer from a file system or an http source, the
 * sync job with an environment whitelist, and a started satellite process that reports to a test
 * hub host and is stopped with SIGTERM. The starter's satellite list is also checked.
 * SatelliteFolder lays out the main with fixed file times and structure zips and sets the
 * satellite's globals; Update waits for one GTSyncer run; FolderServer serves the main's folders
 * over http.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using gardenor_control_service.Connection;
using Microsoft.AspNetCore.SignalR.Client;
using quamebex;
using quamebex.Config;
using quamebex.Connection;
using quamebex.Enums;
using quamebex.Info;
using quamebex.Lics;
using quamebex.Sync;
using quamebex.Sync.Handler;
using quamebex.Sync.Worker;
using Shared.Info;
using Shared.Utils;

namespace Backend.Tests;

/// <summary>The satellite's start, its sync job and its sources, and the starter's satellite list.</summary>
public class SatelliteSyncTests
{
    /// <summary>
    /// Every file of the main gets this UTC write time, so a copy can be checked to keep it.
    /// </summary>
    private static readonly DateTime SourceTime = new(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

    [Fact]
    public void SelfUpdateMirrorsTheMainsServiceFolder()
    {
        using var folder = SatelliteFolder(out var main);
        folder.Write("a.txt", "old a");
        folder.Write("stale.txt", "removed on the main");
        var updated = false;

        // The first update copies the main's files, removes stale.txt because the main lacks it,
        // and calls the updated action.
        Update(folder, main, new GTSyncWorker<GTFileSystemHandler, GTFileSystemHandler>(), () => updated = true);

        Assert.True(updated);
        Assert.Equal("new a", File.ReadAllText(Path.Combine(folder.Service, "a.txt")));
        Assert.Equal(SourceTime, File.GetLastWriteTimeUtc(Path.Combine(folder.Service, "a.txt")));
        Assert.True(File.Exists(Path.Combine(folder.Service, "sub", "new.txt")));
        // The main's quamebex.exe arrives as quamebex_update.exe, and a .restart mark is written
        // beside it.
        Assert.True(File.Exists(Path.Combine(folder.Service, "quamebex_update.exe")));
        Assert.False(File.Exists(Path.Combine(folder.Service, "stale.txt")));
        Assert.True(File.Exists(Path.Combine(folder.Service, ".restart")));

        File.Delete(Path.Combine(folder.Service, ".restart"));
        // Putting the update in place as quamebex.exe makes the folder match the main, so the
        // second run changes nothing: no callback and no new .restart.
        File.Move(Path.Combine(folder.Service, "quamebex_update.exe"), Path.Combine(folder.Service, "quamebex.exe"));
        updated = false;
        Update(folder, main, new GTSyncWorker<GTFileSystemHandler, GTFileSystemHandler>(), () => updated = true);

        Assert.False(updated);
        Assert.False(File.Exists(Path.Combine(folder.Service, ".restart")));

        // A folder that is syncing already is skipped, and the caller is still released.
        lock (GTGlobals.EnvironmentsAtSync)
            GTGlobals.EnvironmentsAtSync.Add(folder.Service + Path.DirectorySeparatorChar);
        // The key is the same path with a trailing separator that Update hands to GTSyncer, so it
        // matches this run's folder.
        try
        {
            Update(folder, main, new GTSyncWorker<GTFileSystemHandler, GTFileSystemHandler>(), () => updated = true);
        }
        finally
        {
            lock (GTGlobals.EnvironmentsAtSync)
                GTGlobals.EnvironmentsAtSync.Remove(folder.Service + Path.DirectorySeparatorChar);
        }

        Assert.False(updated);
    }

    [Fact]
    public void SyncJobKeepsOfferedWhitelistedEnvironmentsAndIsRefusedTheirSync()
    {
        using var folder = SatelliteFolder(out var main, "service.environment.whitelist=env1, env3\n");
        Directory.CreateDirectory(Path.Combine(folder.Depot, "old"));
        Directory.CreateDirectory(Path.Combine(folder.Depot, "env2"));

        // The job is run without a context and must finish within sixty seconds.
        Assert.True(new GTSyncJob().Execute(null).Wait(TimeSpan.FromSeconds(60)));

        // With the whitelist env1, env3, the local folders old and env2 are removed and only env1
        // and env3 remain; env1 gets no e1.txt.
        Assert.Equal(["env1", "env3"], Directory.GetDirectories(folder.Depot).Select(Path.GetFileName).Order());
        Assert.False(File.Exists(Path.Combine(folder.Depot, "env1", "e1.txt")));
    }

    [Fact]
    public void HttpSourceServesSelfUpdateAndEnvironmentList()
    {
        // The port is picked first because both the config and the server need it.
        var port = new Uri(FreeLoopbackUrl()).Port;
        using var folder = SatelliteFolder(out var main,
            $"service.sync.handler=http\nservice.sync.source=http://127.0.0.1:{port}/caddepot\n");
        folder.Write("stale.txt", "removed on the main");
        // The server root is Root/main, two levels above the main's service folder, so
        // /tools/gardenor-service-latest maps to that folder and /caddepot to the main's depot.
        using var server = new FolderServer(Path.GetDirectoryName(Path.GetDirectoryName(main))!, port);

        Update(folder, $"http://127.0.0.1:{port}/tools/gardenor-service-latest",
            new GTSyncWorker<GTHttpHandler, GTFileSystemHandler>(), null);
        // With no whitelist, all three environments of the main's depot list are created.
        Assert.True(new GTSyncJob().Execute(null).Wait(TimeSpan.FromSeconds(60)));

        Assert.Equal("new a", File.ReadAllText(Path.Combine(folder.Service, "a.txt")));
        Assert.True(File.Exists(Path.Combine(folder.Service, "sub", "new.txt")));
        Assert.False(File.Exists(Path.Combine(folder.Service, "stale.txt")));
        Assert.Equal(["env1", "env2", "env3"], Directory.GetDirectories(folder.Depot).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void SatelliteStartsReportsAndWaitsForTheShutdownAnswer()
    {
        var url = FreeLoopbackUrl();
        using var folder = new ServiceFolder(
            $"service.type=satellite\nservice.sync.source=/srv/main/caddepot\nservice.rest.baseaddress=127.0.0.1\nservice.rest.port={new Uri(url).Port}\n");
        folder.Install();
        // Set directly so that the hub host below listens on the chosen port.
        GTServiceConfig.BaseUrl = url;
        var hubs = new GTConnectionController();
        var reports = new ConcurrentQueue<string>();
        var status = HubTests.KeyedClient("/status");
        // Each handler records one entry per message in a concurrent queue, since SignalR calls
        // the handlers on its own threads.
        status.On<string, GTSatelliteInformationDto>("SendStatus", (name, info) => reports.Enqueue("status " + info.ServiceType));
        status.On<string, GTShutdownInfoDto>("SendShutdownInfo", (name, info) => reports.Enqueue("shutdown"));
        var main = HubTests.KeyedClient("/main");
        main.On<string, bool, string>("SatStarted", (name, started, error) => reports.Enqueue($"started {started}"));
        Task.WaitAll(status.StartAsync(), main.StartAsync());

        using var satellite = folder.Run("quamebex.exe");
        try
        {
            ServiceFolder.WaitUntil(() => reports.Contains("status Active satellite") && reports.Contains("started True"));
            ServiceFolder.WaitUntil(() => folder.Log("gardenor-sync-service.log").Contains("Scheduled sync every 60 minutes"));

            // SIGTERM asks the satellite to stop. It must exit within ten seconds, and its
            // shutdown info must reach the status hub.
            Process.Start("kill", $"-TERM {satellite.Id}")!.WaitForExit();

            Assert.True(satellite.WaitForExit(10000));
            ServiceFolder.WaitUntil(() => reports.Contains("shutdown"));
        }
        finally
        {
            // The kill in finally ends the process if the test failed before it exited.
            satellite.Kill();
            hubs.Stop();
        }
    }

    [Fact]
    public void StarterListsOnlyNamedSatellites()
    {
        using var folder = new ServiceFolder();
        folder.LoadConfig();
        var list = new GTStarterSatelliteInfo();

        // The satellite with an empty name must be left out of the list.
        list.AddSatellite(new GTSatelliteInformation { Name = "" });
        list.AddSatellite(new GTSatelliteInformation { Name = "sat1" });

        var entry = Assert.Single(list);
        Assert.Equal("sat1", entry["name"]);
        Assert.Equal("sat1", entry["displayname"]);
        // With no share found for the name, the share field reads "Net Share not found".
        Assert.Equal("Net Share not found", entry["share"]);
        Assert.Equal("Main", entry["type"]);
    }

    /// <summary>
    /// A satellite's service folder and depot, and beside them a main (its service folder is
    /// returned) with a depot of three environments, laid out and zipped as the main writes them.
    /// </summary>
    private static ServiceFolder SatelliteFolder(out string mainService, string extra = "")
    {
        var folder = new ServiceFolder();
        // The main lies under Root/main, with its depot at caddepot and its service folder at
        // tools/gardenor-service-latest.
        var mainDepot = Path.Combine(folder.Root, "main", "caddepot");
        mainService = Path.Combine(folder.Root, "main", "tools", "gardenor-service-latest");
        // The satellite's conf points its sync source at the main's depot; extra adds lines such
        // as a whitelist or an http handler.
        folder.Write("conf/gt_service_main.cfg", $"service.type=satellite\nservice.sync.source={mainDepot}\n{extra}");
        foreach (var (file, text) in new[] { ("a.txt", "new a"), ("sub/new.txt", "new"), ("conf/x.cfg", "x=1"), ("quamebex.exe", "exe") })
        {
            File.SetLastWriteTimeUtc(folder.Write(file, text, mainService), SourceTime);
        }

        // GTMetaData takes the zipped folder, its path type and its parent.
        GTFileUtil.WriteStructureZip(mainService, "gardenor_filetree_structure",
            new GTMetaData(mainService, GTPathType.Folder, Path.GetDirectoryName(mainService)));
        foreach (var env in new[] { "env1", "env2", "env3" })
        {
            folder.Write($"{env}/e1.txt", "e", mainDepot);
            GTFileUtil.WriteStructureZip(Path.Combine(mainDepot, env), "gardenor_filetree_structure",
                new GTMetaData(Path.Combine(mainDepot, env), GTPathType.Folder, mainDepot));
        }

        // The depot list names all three environments.
        GTFileUtil.WriteStructureZip(mainDepot, "gardenor_caddepot_structure", new List<string> { "env1", "env2", "env3" });
        // Loaded only after the conf file has been written.
        folder.LoadConfig();
        SyncServiceStartTests.ExtractLicenceClient();
        GTGlobals.LicenseManager = new GTLicenseManager(false);
        // false gives a satellite's holder, as in HubTests.
        GTGlobals.ConnectionHolder = new GTConnectionHolder(false);
        return folder;
    }

    /// <summary>The self-update as GTUpdateManager runs it, into the satellite's service folder.</summary>
    private static void Update(ServiceFolder folder, string source, IGTSyncWorker worker, Action updated)
    {
        // GTSyncer releases this event when it finishes, also when it skips a folder already at
        // sync; the test fails after thirty seconds.
        var done = new CountdownEvent(1);
        // The object itself is discarded; the test only waits on the event it releases.
        _ = new GTSyncer(source, folder.Service + Path.DirectorySeparatorChar, worker, done, updated, false, true);
        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
    }

    private static string FreeLoopbackUrl() => "http://127.0.0.1:" + HubTests.FreePort();

    /// <summary>A web server on this machine that serves the files of one folder, as the http source expects.</summary>
    private sealed class FolderServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public FolderServer(string root, int port)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    // The URL path is unescaped and loses its leading slash before it is joined to
                    // the root, so /caddepot/env1/e1.txt becomes root/caddepot/env1/e1.txt.
                    var file = Path.Combine(root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/'));
                    if (File.Exists(file))
                    {
                        await using var stream = File.OpenRead(file);
                        await stream.CopyToAsync(context.Response.OutputStream);
                    }
                    else
                    {
                        // A missing file is answered with 404 and an empty body.
                        context.Response.StatusCode = 404;
                    }

                    // Closing each response sends it before the loop waits for the next request.
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Stop();
    }
}
