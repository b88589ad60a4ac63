/*
 * Builds a generic host that runs as a Windows service under the sync service name, registers
 * GTStarterSyncService as a hosted service, and blocks in Run until the host shuts down.
 */
using quamebex;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Shared.Const;

public class Program
{
    private static void Main(string[] args)
    {
        IHost host = Host.CreateDefaultBuilder(args)
            .UseWindowsService(options => { options.ServiceName = GTAppConsts.SyncServiceName; })
            .ConfigureServices(services => { services.AddHostedService<GTStarterSyncService>(); })
            .Build();
        host.Run();
    }
}
