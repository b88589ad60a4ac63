// Stand-in for the Windows service manager (System.ServiceProcess.ServiceController), compiled in its
// place off Windows. A service is registered by a file named after it in the folder "services" beside
// the program, holding the path of its executable (a relative path starts at the program's folder).
// It is Running while a process of that executable runs, whoever started it; Start starts the
// executable in its folder, Stop asks its processes to end (SIGTERM, as a service stop lets the
// program shut down).
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1,
    Running = 4
}

public class TimeoutException : Exception
{
    public TimeoutException(string message) : base(message)
    {
    }
}

public class ServiceController
{
    private const int SigTerm = 15;
    private readonly string _exePath;

    public ServiceController(string name, string machineName)
    {
        ServiceName = name;
        var registration = Path.Combine(ServicesFolder, name);
        if (!File.Exists(registration))
        {
            throw new InvalidOperationException($"Service {name} was not found on computer {machineName}.");
        }

        _exePath = Path.GetFullPath(File.ReadAllText(registration).Trim(), AppContext.BaseDirectory);
        Refresh();
    }

    public string ServiceName { get; }

    public ServiceControllerStatus Status { get; private set; }

    private static string ServicesFolder => Path.Combine(AppContext.BaseDirectory, "services");

    public static ServiceController[] GetServices(string machineName)
    {
        return Directory.Exists(ServicesFolder)
            ? Directory.GetFiles(ServicesFolder).Select(file => new ServiceController(Path.GetFileName(file), machineName)).ToArray()
            : [];
    }

    public void Refresh()
    {
        Status = Processes().Length > 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
    }

    public void Start()
    {
        Process.Start(new ProcessStartInfo(_exePath)
        {
            WorkingDirectory = Path.GetDirectoryName(_exePath),
            UseShellExecute = false
        });
    }

    public void Stop()
    {
        foreach (var process in Processes())
        {
            kill(process.Id, SigTerm);
        }
    }

    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        var end = DateTime.UtcNow + timeout;
        for (Refresh(); Status != desiredStatus; Refresh())
        {
            if (DateTime.UtcNow >= end)
            {
                throw new TimeoutException($"Service {ServiceName} did not reach {desiredStatus} in time.");
            }

            Thread.Sleep(250);
        }
    }

    private Process[] Processes()
    {
        return Process.GetProcesses().Where(process =>
        {
            try
            {
                return string.Equals(process.MainModule?.FileName, _exePath, StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }).ToArray();
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);
}
