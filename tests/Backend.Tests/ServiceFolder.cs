using System.Diagnostics;
using System.IO.Compression;
using quamebex;
using quamebex.Config;
using quamebex.FileWatcher.Queue;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests;

/// <summary>
/// A service folder laid out as at run time: &lt;root&gt;/tools/gardenor-service-latest, which is the
/// working directory while a test runs, and the depot &lt;root&gt;/caddepot beside it.
/// </summary>
public sealed class ServiceFolder : IDisposable
{
    public string Root { get; }
    public string Service { get; }
    public string Depot { get; }

    public ServiceFolder(string mainCfg = "service.type=main\nservice.rest.baseaddress=127.0.0.1\nservice.rest.port=5080\n")
    {
        Root = Path.Combine(Path.GetTempPath(), "backend-tests", Guid.NewGuid().ToString("N"));
        Service = Path.Combine(Root, "tools", "gardenor-service-latest");
        Depot = Path.Combine(Root, "caddepot");
        Directory.CreateDirectory(Path.Combine(Service, "conf"));
        Directory.CreateDirectory(Depot);
        Write("conf/gt_service_main.cfg", mainCfg);
        Environment.CurrentDirectory = Service;
        GTAbstractQueue.DefaultDelay = 1;
    }

    /// <summary>Loads the config from conf/ the way the service does and makes it the global one.</summary>
    public GTServiceConfig LoadConfig()
    {
        GTGlobals.Config = new GTServiceConfig();
        GTGlobals.CadDepot = Depot;
        return GTGlobals.Config;
    }

    public string Write(string relativePath, string text, string root = null)
    {
        var path = Path.Combine(root ?? Service, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Copies the programs built beside the tests into the service folder, as a publish does.</summary>
    public void Install()
    {
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(AppContext.BaseDirectory, file);
            if (relative.StartsWith("conf") || relative.StartsWith("services") || relative.StartsWith("unknown"))
            {
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Service, relative))!);
            File.Copy(file, Path.Combine(Service, relative), true);
        }
    }

    /// <summary>Starts an installed program in the service folder, as its host would.</summary>
    public Process Run(string exe)
    {
        var process = Process.Start(new ProcessStartInfo(Path.Combine(Service, exe))
        {
            WorkingDirectory = Service,
            RedirectStandardOutput = true
        });
        process!.BeginOutputReadLine();
        return process;
    }

    /// <summary>The running processes of an installed program, whoever started them.</summary>
    public Process[] Processes(string exe)
    {
        return Process.GetProcesses().Where(process =>
        {
            try
            {
                return process.MainModule?.FileName == Path.Combine(Service, exe);
            }
            catch
            {
                return false;
            }
        }).ToArray();
    }

    /// <summary>Ends every program of the folder until none has come back for two seconds.</summary>
    private void StopAll()
    {
        for (var quiet = 0; quiet < 20; quiet++)
        {
            foreach (var process in Processes("gardenor_control_service.exe").Concat(Processes("quamebex.exe")))
            {
                process.Kill();
                quiet = 0;
            }

            Thread.Sleep(100);
        }
    }

    public string Log(string logFile)
    {
        var path = Path.Combine(Service, logFile);
        if (!File.Exists(path))
        {
            return string.Empty;
        }

        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }

    public static string ReadZip(string zipFile)
    {
        using var zip = ZipFile.OpenRead(zipFile);
        using var reader = new StreamReader(zip.Entries[0].Open());
        return reader.ReadToEnd();
    }

    public static void WaitUntil(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!Holds(condition))
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Thread.Sleep(100);
        }
    }

    /// <summary>A file that a watcher is rewriting at that moment does not hold yet.</summary>
    private static bool Holds(Func<bool> condition)
    {
        try
        {
            return condition();
        }
        catch (Exception e) when (e is IOException or InvalidDataException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = AppContext.BaseDirectory;
        // Only an installed folder runs programs of its own.
        if (File.Exists(Path.Combine(Service, "gardenor_control_service.exe")))
        {
            StopAll();
        }

        try
        {
            Directory.Delete(Root, true);
        }
        catch
        {
            // watcher threads may still hold a file for a moment
        }
    }
}
