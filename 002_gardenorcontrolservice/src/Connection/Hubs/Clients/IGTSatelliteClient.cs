namespace gardenor_control_service.Connection.Hubs.Clients;

/// <summary>
/// Endpoint for satellite hub (GTSatellite)
/// </summary>
public interface IGTSatelliteClient
{
    /// <summary>Delete interface method to be called.</summary>
    /// <param name="name">Satellite name</param>
    Task Delete(string name);

    /// <summary>Restart interface method to be called.</summary>
    /// <param name="name">Satellite name</param>
    Task Restart(string name);

    /// <summary>Start interface method to be called.</summary>
    /// <param name="name">Satellite name</param>
    Task Start(string name);

    /// <summary>Stop interface method to be called.</summary>
    /// <param name="name">Satellite name</param>
    Task Stop(string name);

    /// <summary>SyncNow interface method to be called.</summary>
    Task SyncNow();

    /// <summary>SyncSat interface method to be called.</summary>
    /// <param name="name">Satellite name</param>
    Task SyncSat(string name);
}
