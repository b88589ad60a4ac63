using gardenor_control_service.Connection.Hubs.Clients;
using Microsoft.AspNetCore.SignalR;
using Shared.Info;

namespace gardenor_control_service.Connection.Hubs;

// Each hub method passes the call on to every client of its hub, the caller included.

/// <summary>Main hub (GTMain).</summary>
public class GTMain : Hub<IGTMainClient>
{
    public Task Restart(string name) => Clients.All.Restart(name);

    public Task SatStarted(string name, bool startSucceeded, string errorMessage) =>
        Clients.All.SatStarted(name, startSucceeded, errorMessage);

    public Task DeleteConf(string name) => Clients.All.DeleteConf(name);

    public Task Start(string url) => Clients.All.Start(url);

    public Task Stop(string name) => Clients.All.Stop(name);

    public Task SyncSatShare(string name) => Clients.All.SyncSatShare(name);

    public Task SyncSharesNow() => Clients.All.SyncSharesNow();
}

/// <summary>Satellite hub (GTSatellite).</summary>
public class GTSatellite : Hub<IGTSatelliteClient>
{
    public Task Delete(string name) => Clients.All.Delete(name);

    public Task Restart(string name) => Clients.All.Restart(name);

    public Task Start(string name) => Clients.All.Start(name);

    public Task Stop(string name) => Clients.All.Stop(name);

    public Task SyncNow() => Clients.All.SyncNow();

    public Task SyncSat(string name) => Clients.All.SyncSat(name);
}

/// <summary>Status hub (GTStatus).</summary>
public class GTStatus : Hub<IGTStatusClient>
{
    public Task ReceivedShutdownInfo() => Clients.All.ReceivedShutdownInfo();

    /// <summary>
    /// The caller is answered with ReceivedShutdownInfo once the others have the info; a stopping
    /// satellite waits for it.
    /// </summary>
    public async Task SendShutdownInfo(string name, GTShutdownInfoDto shutdownInfo)
    {
        await Clients.All.SendShutdownInfo(name, shutdownInfo);
        await Clients.Caller.ReceivedShutdownInfo();
    }

    public Task SendStatus(string name, GTSatelliteInformationDto status) => Clients.All.SendStatus(name, status);

    public Task SendSyncStatus(string name, GTUpdateInformationDto syncStatus) => Clients.All.SendSyncStatus(name, syncStatus);

    public Task UpdateStatus(string name, string status) => Clients.All.UpdateStatus(name, status);
}

/// <summary>SatInfo hub (GTSatInfo).</summary>
public class GTSatInfo : Hub<IGTSatInfoClient>
{
    public Task ReceiveSatellitesInfo(string satInfo) => Clients.All.ReceiveSatellitesInfo(satInfo);
}
