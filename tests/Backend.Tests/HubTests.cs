/*
 * Starts the hub host on a free loopback port from a loaded main config and opens the connection
 * holders of a main and a satellite. It then waits until all six of their hub connections are
 * connected. The tests check that a client without the key is refused, that the satellite's status
 * messages reach the main's results file, and that hub commands run scheduled jobs played by
 * ProbeJob. Dispose closes both holders before stopping the hub host, then removes the folder.
 * MainConfig, KeyedClient and FreePort are also used by the other test classes.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using gardenor_control_service.Connection;
using gardenor_control_service.Const;
using Microsoft.AspNetCore.SignalR.Client;
using quamebex.Config;
using quamebex.Connection;
using quamebex.Quartz;
using Quartz;
using Shared.Info;

namespace Backend.Tests;

/// <summary>
/// The main's hub host with the sync service's own connections of a main and of a satellite, and
/// the hub side of the jobs that send or answer through them.
/// </summary>
public sealed class HubTests : IDisposable
{
    private readonly ServiceFolder _folder;
    private readonly GTConnectionController _hubs;
    private readonly GTConnectionHolder _main;
    private readonly GTConnectionHolder _satellite;

    public HubTests()
    {
        _folder = new ServiceFolder(MainConfig());
        // The hub host binds GTServiceConfig.BaseUrl when it is constructed, so the config is
        // loaded before it.
        _folder.LoadConfig();
        _hubs = new GTConnectionController();
        _main = new GTConnectionHolder(true);
        _satellite = new GTConnectionHolder(false);
        ServiceFolder.WaitUntil(() => new[] { _main, _satellite }.All(holder =>
            holder.StatusConnection.Connection.State == HubConnectionState.Connected
            && holder.MainConnection.Connection.State == HubConnectionState.Connected
            && holder.SatelliteConnection.Connection.State == HubConnectionState.Connected));
    }

    /// <summary>A main config whose hubs listen on a free loopback port.</summary>
    internal static string MainConfig(string type = "main") =>
        $"service.type={type}\nservice.rest.baseaddress=127.0.0.1\nservice.rest.port={FreePort()}\nservice.add.firewall=0\n";

    /// <summary>A hub client that carries the API key, as every connection of the programs does.</summary>
    internal static HubConnection KeyedClient(string endpoint) =>
        new HubConnectionBuilder()
            .WithUrl(GTServiceConfig.BaseUrl + endpoint,
                options => options.Headers.Add(GTSecurityConsts.ApiKeyHeaderName, GTSecurityConsts.SignalRApiKey))
            .Build();

    internal static int FreePort()
    {
        // Port 0 lets the system choose a free loopback port. The listener is stopped right away
        // so that the hub host or a test server can bind the port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task HubsRefuseAConnectionWithoutTheKey()
    {
        var stranger = new HubConnectionBuilder().WithUrl(GTServiceConfig.BaseUrl + "/status").Build();

        var refusal = await Assert.ThrowsAsync<HttpRequestException>(() => stranger.StartAsync());

        // Without the key header the handler fails, and the hub's authorization requirement
        // answers the negotiate request with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, refusal.StatusCode);
    }

    [Fact]
    public void SatelliteStatusesEndUpInTheMainsResultsFile()
    {
        var results = Path.Combine(_folder.Service, "results", "gardenor_satellite_info_sat1.json");
        var acknowledged = false;
        // GTStatus.SendShutdownInfo answers its caller with ReceivedShutdownInfo, so this flag
        // shows that the hub handled the shutdown info.
        _satellite.StatusConnection.Connection.On("ReceivedShutdownInfo", () => acknowledged = true);

        // Each message goes through the satellite's own status connection. Each step waits until
        // the main has written its effect before the next message is sent.
        _satellite.StatusConnection.DoInvoke("SendStatus", "sat1",
            new GTSatelliteInformationDto { Name = "sat1", Status = "Running", EnvInfo = [] });
        ServiceFolder.WaitUntil(() => File.Exists(results) && File.ReadAllText(results).Contains("\"Running\""));
        _satellite.StatusConnection.DoInvoke("UpdateStatus", "sat1", "Synchronizing. Remaining");
        ServiceFolder.WaitUntil(() => File.ReadAllText(results).Contains("Synchronizing. Remaining"));
        _satellite.StatusConnection.DoInvoke("SendSyncStatus", "sat1",
            new GTUpdateInformationDto { EnvName = "env1", LastSyncTime = "synced at noon" });
        ServiceFolder.WaitUntil(() => File.ReadAllText(results).Contains("synced at noon"));
        _satellite.StatusConnection.DoInvoke("SendShutdownInfo", "sat1",
            new GTShutdownInfoDto { ErrorMessage = "Stopping caddepot watcher", ShutDownTime = "now" });

        ServiceFolder.WaitUntil(() => acknowledged);
        // After the shutdown info, the entry for sat1 shows Stopped, and the env1 sync status is
        // still in the file.
        ServiceFolder.WaitUntil(() => File.ReadAllText(results).Contains("\"Stopped\""));
        Assert.Contains("\"env1\"", File.ReadAllText(results));
    }

    [Fact]
    public async Task HubCommandsTriggerTheSyncJobs()
    {
        var scheduler = GTQuartzScheduler.GetInstance();
        // Each probe job gets a trigger a day away, so during the test it runs only when a hub
        // command triggers it.
        await scheduler.StartJobAsync(ProbeJob.Create("Main", "Syncer"), ProbeJob.Later("Main", "Syncer"), false);
        await scheduler.StartJobAsync(ProbeJob.Create("probe-share", GTQuartzScheduler.SatShare),
            ProbeJob.Later("probe-share", GTQuartzScheduler.SatShare), false);

        // Runs are counted per job name over the whole test; SyncNow takes Main to 1.
        _main.SatelliteConnection.DoInvoke("SyncNow");
        ServiceFolder.WaitUntil(() => ProbeJob.Runs("Main") == 1);
        _main.SatelliteConnection.DoInvoke("SyncSat", "another satellite");
        // Only one of the two SyncSat calls counts. Main reaches 2 after both, and the final check
        // of 3 shows that the other satellite's name added nothing.
        _main.SatelliteConnection.DoInvoke("SyncSat", GTServiceConfig.ComputerName);
        ServiceFolder.WaitUntil(() => ProbeJob.Runs("Main") == 2);
        _satellite.MainConnection.DoInvoke("SyncSatShare", "probe-share");
        // The share job's count includes runs started by the earlier commands, so one SyncSatShare
        // brings it to 3.
        ServiceFolder.WaitUntil(() => ProbeJob.Runs("probe-share") == 3);
        _satellite.MainConnection.DoInvoke("SyncSharesNow");
        // SyncSharesNow runs both jobs once more: share to 4, Main to 3.
        ServiceFolder.WaitUntil(() => ProbeJob.Runs("probe-share") == 4 && ProbeJob.Runs("Main") == 3);

        Assert.Equal(3, ProbeJob.Runs("Main"));
        // Removing both jobs keeps them from firing in later tests.
        scheduler.StopJob(new JobKey("Main", "Syncer"));
        scheduler.StopJob(new JobKey("probe-share", GTQuartzScheduler.SatShare));
    }

    public void Dispose()
    {
        _main.CloseConnections();
        _satellite.CloseConnections();
        _hubs.Stop();
        _folder.Dispose();
    }

    /// <summary>Stands where a sync job is scheduled and counts its runs.</summary>
    public class ProbeJob : IJob
    {
        /// <summary>
        /// The dictionary is static, so counts outlive a test for the same job names. AddOrUpdate
        /// starts a name at 1 and adds 1 on each later run.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> Counts = new();

        public static int Runs(string name) => Counts.GetValueOrDefault(name);

        public static IJobDetail Create(string name, string group) =>
            JobBuilder.Create<ProbeJob>().WithIdentity(name, group).Build();

        public static ITrigger Later(string name, string group) =>
            TriggerBuilder.Create().WithIdentity(name, group).StartAt(DateTimeOffset.UtcNow.AddDays(1)).Build();

        public Task Execute(IJobExecutionContext context)
        {
            Counts.AddOrUpdate(context.JobDetail.Key.Name, 1, (_, runs) => runs + 1);
            return Task.CompletedTask;
        }
    }
}
