/*
 * Collects satellites as a list of string maps holding name, display name (both taken from Name),
 * share and type. Any satellite whose name is empty is skipped.
 */
using Shared.Extensions;

namespace quamebex.Info;

public class GTStarterSatelliteInfo : List<Dictionary<string, string>>
{
    public void AddSatellite(GTSatelliteInformation info)
    {
        if (info.Name.IsEmpty())
        {
            return;
        }

        Dictionary<string, string> satellite = new(2)
        {
            { "name", info.Name },
            { "displayname", info.Name },
            { "share", info.NetShareName },
            { "type", info.ServiceType }
        };

        Add(satellite);
    }
}
