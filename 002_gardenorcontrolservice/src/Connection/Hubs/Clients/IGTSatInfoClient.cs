namespace gardenor_control_service.Connection.Hubs.Clients;

/// <summary>
/// Endpoint for SatInfo hub (GTSatInfo)
/// </summary>
public interface IGTSatInfoClient
{
    /// <summary>ReceiveSatellitesInfo interface method to be called.</summary>
    /// <param name="satInfo">Satellite information</param>
    Task ReceiveSatellitesInfo(string satInfo);
}
