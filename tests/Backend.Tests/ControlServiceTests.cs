/*
 * Runs GTStarterControlService in-process through its ExecuteAsync against a temporary service
 * folder, with a sleeping process registered in the services folder as the sync service. The tests
 * check that done files are handled, that the hubs run, and what stops the service. They share the
 * static services folder, the lifetime whose ApplicationStopping token shows that the service
 * ended the host, and the token that Dispose cancels to end the service.
 */
using System.Diagnostics;
using gardenor_control_service;
using gardenor_control_service.Connection;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using quamebex.Config;

namespace Backend.Tests;

/// <summary>The control service as its host runs it: start, hubs, done files and stop.</summary>
public sealed class ControlServiceTests : IDisposable
{
    private static readonly string Services = Path.Combine(AppContext.BaseDirectory, "services");
    private readonly ApplicationLifetime _lifetime = new(NullLogger<ApplicationLifetime>.Instance);
    private readonly CancellationTokenSource _stopping = new();
    private Process _syncService;

    [Fact]
    public async Task MainDeletesDoneFilesAndItsStopEndsSyncServiceAndHubs()
    {
        using var folder = new ServiceFolder(HubTests.MainConfig());
        var done = folder.Write("conf/gt_service_sat1.done", string.Empty);
        var service = Start(folder);

        ServiceFolder.WaitUntil(() => !File.Exists(done));
        var client = HubTests.KeyedClient("/main");
        await client.StartAsync();
        await service.StopAsync(CancellationToken.None);

        // Stopping the control service must end the registered sync process within five seconds.
        Assert.True(_syncService.WaitForExit(5000));
        // A fresh connection fails once the hub host is down.
        await Assert.ThrowsAsync<HttpRequestException>(() => HubTests.KeyedClient("/main").StartAsync());
    }

    [Fact]
    public async Task SatelliteSendsItsDoneFilesToTheMain()
    {
        // The satellite type needs a sync source, which is appended to the main config.
        using var folder = new ServiceFolder(HubTests.MainConfig("satellite") + "service.sync.source=/srv/main/caddepot\n");
        folder.Write("conf/gt_service_sat1.done", string.Empty);
        folder.LoadConfig();
        // The test plays the main here: it runs its own hub host on the configured port and
        // listens on /main for DeleteConf.
        var hubs = new GTConnectionController();
        string deleted = null;
        var main = HubTests.KeyedClient("/main");
        main.On<string>("DeleteConf", name => deleted = name);
        await main.StartAsync();
        var service = Start(folder);

        ServiceFolder.WaitUntil(() => deleted != null);

        // The satellite is expected to send the done file's name, extension included.
        Assert.Equal("gt_service_sat1.done", deleted);
        await service.StopAsync(CancellationToken.None);
        hubs.Stop();
    }

    [Fact]
    public void BadConfigStopsTheControlService()
    {
        using var folder = new ServiceFolder("service.type=main\nservice.sync.handler=ftp\nservice.use.webapi=0\nservice.add.firewall=0\n");
        var done = folder.Write("conf/gt_service_sat1.done", string.Empty);

        Start(folder);

        ServiceFolder.WaitUntil(() => _lifetime.ApplicationStopping.IsCancellationRequested);
        // Nothing after the config check runs, so the main's done files stay.
        Assert.True(File.Exists(done));
    }

    /// <summary>
    /// Registers a running stand-in sync service in the folder (it is never started by the control
    /// service here: nothing is trusted) and runs the control service.
    /// </summary>
    private HostedControlService Start(ServiceFolder folder)
    {
        var exe = Path.Combine(folder.Service, "quamebex.exe");
        // The executable is a copy of sleep named as the sync service. ServiceController finds the
        // process by comparing its main module path with the registered path.
        File.Copy("/bin/sleep", exe);
        // 600 seconds keeps the process alive longer than any test runs.
        _syncService = Process.Start(exe, "600");
        Directory.CreateDirectory(Services);
        // The registration file is named after the sync service and holds the copied executable's
        // path.
        File.WriteAllText(Path.Combine(Services, "GENIUS TOOLS Starter Sync Service"), exe);
        var service = new HostedControlService(_lifetime);
        // The task is not awaited; Dispose cancels the token to end it.
        _ = service.Run(_stopping.Token);
        return service;
    }

    public void Dispose()
    {
        _stopping.Cancel();
        // Kills the sleep process if the test did not see it exit.
        if (_syncService is { HasExited: false })
        {
            _syncService.Kill();
        }

        Directory.Delete(Services, true);
    }

    private sealed class HostedControlService(IHostApplicationLifetime lifetime) : GTStarterControlService(lifetime)
    {
        /// <summary>
        /// ExecuteAsync is protected on the base, so this subclass exposes it, and the service runs
        /// with no host around it.
        /// </summary>
        public Task Run(CancellationToken token) => ExecuteAsync(token);
    }
}
