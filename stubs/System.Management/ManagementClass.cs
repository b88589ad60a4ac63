// Stand-in for WMI (System.Management), compiled in its place where Windows is not the host.
// This machine has no Windows shares, so the Win32_Share class has no instances.
namespace System.Management;

public class ManagementClass : IDisposable
{
    public ManagementClass(string path)
    {
    }

    public ManagementObjectCollection GetInstances()
    {
        return new ManagementObjectCollection();
    }

    public void Dispose()
    {
    }
}

public class ManagementObjectCollection : List<ManagementObject>, IDisposable
{
    public void Dispose()
    {
    }
}

public class ManagementObject : Dictionary<string, object>
{
}
