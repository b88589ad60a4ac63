/*
 * Plain data object describing one satellite: two settings dictionaries, sync statistics keyed by
 * string, timestamps held as strings, and license server, share, type, status and version fields.
 */
namespace Shared.Info;

public class GTSatelliteInformationDto
{
    public Dictionary<string, string> Cfgs { get; set; }
    public Dictionary<string, string> Configuration { get; set; }
    public Dictionary<string, GTSyncInformationDto> EnvInfo { get; set; }
    public string LastShutdown { get; set; }
    public string LastStarted { get; set; }
    public string LastSyncTime { get; set; }
    public string LicenseServer { get; set; }

    // ReSharper disable once InconsistentNaming
    public string Name { get; set; }
    public string NetShareName { get; set; }
    public string NetSharePath { get; set; }
    public string ServiceType { get; set; }
    public string ShutdownReason { get; set; }
    public string Status { get; set; }
    public string Version { get; set; }
}
