using quamebex.FileWatcher;

namespace Backend.Tests;

/// <summary>Jobs 2, 3, 4 and 7: what the main does while files change.</summary>
public class MainFileJobTests
{
    [Fact]
    public void DepotAndEnvironmentStructureZipsFollowChanges()
    {
        using var folder = new ServiceFolder();
        folder.LoadConfig();
        var file = folder.Write("env1/sub/a.txt", "a", folder.Depot);
        folder.Write("env2/b.txt", "b", folder.Depot);
        var env1Zip = Path.Combine(folder.Depot, "env1", "gardenor_filetree_structure.zip");

        using var watcher = new GTCadDepotWatcher(folder.Depot);

        var depotList = ServiceFolder.ReadZip(Path.Combine(folder.Depot, "gardenor_caddepot_structure.zip"));
        Assert.Contains("env1", depotList);
        Assert.Contains("env2", depotList);
        ServiceFolder.WaitUntil(() => File.Exists(env1Zip)
                                      && File.Exists(Path.Combine(folder.Depot, "env2", "gardenor_filetree_structure.zip")));
        Assert.Contains("a.txt", ServiceFolder.ReadZip(env1Zip));

        File.AppendAllText(file, "more text");

        ServiceFolder.WaitUntil(() => ServiceFolder.ReadZip(env1Zip).Contains("\"Size\": 10"));
    }
}
