namespace gardenor_control_service.Connection.Hubs.Clients;

/// <summary>
/// Endpoint for main hub (GTMain)
/// </summary>
public interface IGTMainClient
{
    /// <summary>Restart interface method to be called.</summary>
    /// <param name="name">Satellite name</param>
    Task Restart(string name);

    /// <summary>SatStarted interface method to be called.</summary>
    /// <param name="name">Satellite name</param>
    /// <param name="startSucceeded">Indicates whether startup was successful</param>
    /// <param name="errorMessage">Error message if something went wrong.</param>
    Task SatStarted(string name, bool startSucceeded, string errorMessage);

    /// <summary>DeleteConf interface method to be called.</summary>
    /// <param name="name">Satellite name</param>
    Task DeleteConf(string name);

    /// <summary>Start interface method to be called.</summary>
    /// <param name="url">Satellite url</param>
    Task Start(string url);

    /// <summary>Stop interface method to be called.</summary>
    /// <param name="name">Satellite name</param>
    Task Stop(string name);

    /// <summary>SyncSatShare interface method to be called.</summary>
    /// <param name="name">Satellite name</param>
    Task SyncSatShare(string name);

    /// <summary>SyncSharesNow interface method to be called.</summary>
    Task SyncSharesNow();
}
