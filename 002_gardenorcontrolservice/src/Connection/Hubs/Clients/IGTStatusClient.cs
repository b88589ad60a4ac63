using Shared.Info;

namespace gardenor_control_service.Connection.Hubs.Clients;

/// <summary>
/// Endpoint for status hub (GTStatus)
/// </summary>
public interface IGTStatusClient
{
    /// <summary>ReceivedShutdownInfo interface method to be called.</summary>
    Task ReceivedShutdownInfo();

    /// <summary>SendShutdownInfo interface method to be called.</summary>
    /// <param name="name">Satellite name</param>
    /// <param name="shutdownInfo">Shutdown information of satellite.</param>
    Task SendShutdownInfo(string name, GTShutdownInfoDto shutdownInfo);

    /// <summary>SendStatus interface method to be called.</summary>
    /// <param name="name">Satellite name</param>
    /// <param name="status">Satellite's infos.</param>
    Task SendStatus(string name, GTSatelliteInformationDto status);

    /// <summary>SendSyncStatus interface method to be called.</summary>
    /// <param name="name">Satellite's name</param>
    /// <param name="syncStatus">Synchronization status of satellite.</param>
    Task SendSyncStatus(string name, GTUpdateInformationDto syncStatus);

    /// <summary>UpdateStatus interface method to be called.</summary>
    /// <param name="name">Satellite's name</param>
    /// <param name="status">Satellite's current status.</param>
    Task UpdateStatus(string name, string status);
}
