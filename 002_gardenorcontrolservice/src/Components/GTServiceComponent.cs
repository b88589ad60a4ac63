/*
 * Wraps a Windows service on the local machine as a managed component. The constructor splits the
 * executable path into file name and folder. Start and Stop log failures instead of throwing.
 * IsRunning reads a status that stays cached until Refresh is called.
 */
using System.ServiceProcess;

using NLog;

namespace gardenor_control_service.Components;

public class GTServiceComponent : IGTManagedComponent
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly ServiceController _serviceController;

    public string ExeName { get; }

    public bool IsRunning => _serviceController.Status == ServiceControllerStatus.Running;

    public string Name { get; }

    public string SoftwarePath { get; }

    public string UpdateExeName { get; }

    public GTServiceComponent(string serviceName, string exePath, string updateExeName = "")
    {
        Name = serviceName;
        ExeName = Path.GetFileName(exePath);
        SoftwarePath = Path.GetDirectoryName(exePath);
        UpdateExeName = updateExeName;

        _serviceController = new ServiceController(serviceName, Environment.MachineName);
    }

    public void Refresh()
    {
        _serviceController.Refresh();
    }

    public void Start()
    {
        try
        {
            _serviceController.Start();
            Logger.Info("Started service component {0}.", Name);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to start service component {0}.", Name);
        }
    }

    public void Stop()
    {
        try
        {
            _serviceController.Stop();
            // Waits at most five seconds. If the service has not stopped by then, the timeout
            // exception is logged as a failure, even though the stop request was already sent.
            _serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(5));
            Logger.Info("Stopped service component {0}.", Name);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to stop service component {0}.", Name);
        }
    }
}
