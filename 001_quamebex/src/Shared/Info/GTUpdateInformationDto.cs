/*
 * Adds environment name, error text and sync time to the sync statistics.
 */
namespace Shared.Info;

public class GTUpdateInformationDto : GTSyncInformationDto
{
    public string EnvName { get; set; }
    public string Error { get; set; }
    public string LastSyncTime { get; set; }
}
