/*
 * Runs as a hosted background service that watches one sync Windows service. It starts that
 * service again when it is found stopped and GTGlobals.ShouldRestart is set, swaps in signed
 * update executables while it is down, and hands restarts of itself to an external updater
 * process. StartAsync fixes the working directory and logging before ExecuteAsync runs.
 * ExecuteAsync loads the configuration in Prepare, optionally sets up the connection holder,
 * clears done markers and builds the component list, then polls every five seconds. The polling
 * loop and StopAsync share the component list and GTGlobals.ShouldRestart under one lock, and
 * fatal errors and self-restarts end in DoStop, which asks the host lifetime to stop.
 */
using System.Diagnostics;
using System.ServiceProcess;
using gardenor_control_service.Components;
using quamebex.Config;
using gardenor_control_service.Connection;
using quamebex.Connection;

using Microsoft.Extensions.Hosting;

using Newtonsoft.Json;

using NLog;

using Shared.Extensions;
using Shared.Utils;
using Shared.Connection;
using Shared.Const;

namespace gardenor_control_service;

/// <summary>
/// Long-running control service that keeps managed components in sync with
/// cloud updates, optionally exposes a SignalR hub, and performs self-updates.
/// </summary>
public class GTStarterControlService : BackgroundService
{
    /// <summary>
    /// Composite format for framed header lines: {0} is the left border plus centred text, {1} is
    /// padding, then " *" closes the line, so every framed line is 68 characters like the
    /// all-asterisk border lines.
    /// </summary>
    private const string HeaderFormat = "{0}{1} *";

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly IHostApplicationLifetime _hostApplicationLifetime;
    /// <summary>
    /// Guards iteration over _managedComponents and the GTGlobals.ShouldRestart flag between the
    /// polling loop and StopAsync.
    /// </summary>
    private readonly Lock _componentsLock = new();
    /// <summary>
    /// Created only on the main instance when the web API is enabled; StopAsync stops it if it
    /// exists.
    /// </summary>
    private GTConnectionController? _apiController;
    /// <summary>
    /// Null until ExecuteAsync builds it; after that it holds either the single sync service
    /// component or nothing, when that service is not registered.
    /// </summary>
    private List<IGTManagedComponent>? _managedComponents;

    /// <summary>
    /// Initializes a new instance of the <see cref="GTStarterControlService"/> class.
    /// </summary>
    /// <param name="lifetime">Host lifetime used to stop the hosted service on fatal errors.</param>
    public GTStarterControlService(IHostApplicationLifetime lifetime)
    {
        _hostApplicationLifetime = lifetime;
    }

    /// <summary>
    /// Main background loop: prepares configuration, handles done-file processing, and
    /// monitors/updates managed components until the host is asked to stop.
    /// </summary>
    /// <param name="stoppingToken">Cancellation token used to request shutdown.</param>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Registered before any other step so exceptions thrown on any thread from here on reach
        // the shared logging configuration.
        AppDomain.CurrentDomain.UnhandledException += GTGlobals.LogConfiguration.CurrentDomain_UnhandledException;

        try
        {
            // Prepare creates GTGlobals.Config, which every later step reads, so it must run
            // first.
            await Prepare();

            // A bad config has already stopped the service in Prepare; nothing is started.
            if (!GTGlobals.Config.ConfRight)
            {
                return;
            }

            if (GTGlobals.Config.WebApiEnabled)
            {
                ConfigureWebApi();
            }

            // Runs after ConfigureWebApi because non-main instances forward done markers through
            // the connection holder that it sets up.
            HandleDoneFiles();

            _managedComponents = BuildManagedComponents();

            // Each pass hands over to the updater if a restart marker exists, applies pending
            // updates while the sync service is down, then starts any stopped component, waiting
            // 5000 ms between passes.
            while (!stoppingToken.IsCancellationRequested)
            {
                if (CheckRestartMarker())
                {
                    // RestartControlService has already asked the host to stop, so ExecuteAsync
                    // ends here.
                    return;
                }

                ApplyUpdates();
                CheckComponentsRunning();
                // On shutdown the delay throws OperationCanceledException, which the catch below
                // turns into a quiet return.
                await Task.Delay(5000, stoppingToken);
            }
        }
        catch (Exception ex)
        {
            // Cancellation during the delay is a normal shutdown, not an error.
            if (stoppingToken.IsCancellationRequested)
            {
                Logger.Debug("Execution aborted due to cancellation.");
                return;
            }

            Logger.Error(ex);
            // Any other exception ends the host; the -1 code is only written to the log.
            DoStop(-1);
        }

        // Reached after an error has led to DoStop; keeps ExecuteAsync pending until the host's
        // cancellation arrives.
        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(1000, stoppingToken);
        }
    }

    /// <summary>
    /// Sets the working directory and initializes logging before the host starts.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token passed to the base startup.</param>
    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Service processes do not start in their own folder, so this makes relative paths
            // such as "conf" and the .restart marker resolve against the executable's directory.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }
        catch
        {
            // Any failure is replaced by an IOException, which aborts host start before logging is
            // configured.
            throw new IOException("Can not get location of executable.");
        }

        GTGlobals.LogConfiguration.ConfigureLogging();
        Logger.Info("Started");
        await base.StartAsync(cancellationToken);
    }

    /// <summary>
    /// Stops all managed components and the web API server before handing control
    /// back to the base class for host shutdown.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token passed to the base stop.</param>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Cleared first, under the lock that CheckComponentsRunning holds, so the loop cannot
            // start components again while or after they are being stopped.
            lock (_componentsLock)
            {
                GTGlobals.ShouldRestart = false;

                if (_managedComponents != null) StopComponents();
            }
            Logger.Info("Stopping control service.");
            // Connections are closed only after the components have stopped; a null holder, as
            // when the web API is disabled, is skipped.
            GTGlobals.ConnectionHolder?.CloseConnections();

            _apiController?.Stop();
        }
        catch
        {
            // Ignore we are already shutting down
        }

        await base.StopAsync(cancellationToken);
    }

    /// <summary>
    /// Replaces a component's executable with its update file: the current exe becomes a
    /// &lt;name&gt;_old.exe backup, the update is moved into place and the backup is deleted.
    /// Nothing happens when no update name is set or when the update file is missing or fails the
    /// signature check, in which case IsExeValid has already moved it to the unknown folder.
    /// </summary>
    private static void ApplyComponentUpdate(IGTManagedComponent component)
    {
        if (component.UpdateExeName.IsEmpty())
        {
            return;
        }

        if (!IsExeValid(component.SoftwarePath, component.UpdateExeName))
        {
            return;
        }

        // The component is stopped first so its executable file can be moved.
        if (component.IsRunning)
        {
            component.Stop();
        }

        var updatePath = Path.Combine(component.SoftwarePath, component.UpdateExeName);
        var exePath = Path.Combine(component.SoftwarePath, component.ExeName);
        // For "quamebex.exe" this gives "quamebex_old.exe" in the same folder.
        var backupPath = Path.Combine(component.SoftwarePath, Path.GetFileNameWithoutExtension(component.ExeName) + "_old.exe");

        try
        {
            Logger.Info("Pending update found. Applying update for {0}.", component.ExeName);

            if (File.Exists(exePath))
            {
                // Overwrite is on so that a leftover backup from an earlier run does not block the
                // move.
                File.Move(exePath, backupPath, true);
            }

            // No overwrite is needed, because the exe path is now free or never existed.
            File.Move(updatePath, exePath);

            if (File.Exists(backupPath))
            {
                GTFileUtil.DeleteFile(backupPath);
            }

            Logger.Info("Update applied successfully for {0}.", component.ExeName);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to apply pending update for {0}.", component.ExeName);
        }
    }

    /// <summary>
    /// Updates are applied only while the sync component exists and is not running. Example: sync
    /// is stopped, so each component is refreshed and its update is swapped in, and
    /// CheckComponentsRunning starts it again later in the same pass.
    /// </summary>
    private void ApplyUpdates()
    {
        // The lookup uses the same service name as BuildManagedComponents.
        var sync = _managedComponents?.FirstOrDefault(x => x.Name == GTAppConsts.SyncServiceName);
        if (sync is null)
        {
            return;
        }

        sync.Refresh();

        if (sync.IsRunning)
        {
            return;
        }

        foreach (var component in _managedComponents!)
        {
            component.Refresh();
            ApplyComponentUpdate(component);
        }
    }

    /// <summary>
    /// Returns a one-element list with the sync service component when that service is registered
    /// on this machine. Otherwise it starts the updater, asks the host to stop and returns an empty
    /// list, so the loop has nothing to manage.
    /// </summary>
    private List<IGTManagedComponent> BuildManagedComponents()
    {
        if (IsServiceRegistered(GTAppConsts.SyncServiceName))
        {
            return new List<IGTManagedComponent>(1)
            {
                new GTServiceComponent(
                    GTAppConsts.SyncServiceName,
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GTAppConsts.SyncServiceExe),
                    GTAppConsts.SyncServiceUpdateExe)
            };
        }

        Logger.Error("Service '{0}' is not registered.", GTAppConsts.SyncServiceName);
        RestartControlService();
        return [];
    }

    /// <summary>
    /// Runs under _componentsLock; a component is started only when it is found stopped and
    /// GTGlobals.ShouldRestart is set.
    /// </summary>
    private void CheckComponentsRunning()
    {
        lock (_componentsLock)
        {
            foreach (var component in _managedComponents!)
            {
                component.Refresh();
                if (!component.IsRunning && GTGlobals.ShouldRestart)
                {
                    StartComponent(component);
                }
            }
        }
    }

    /// <summary>
    /// Acts only when the ServiceAddFirewall setting is exactly "1"; any other value leaves the
    /// firewall untouched.
    /// </summary>
    private static void CheckFirewallSetting()
    {
        if (GTGlobals.Config[GTServiceConfig.ServiceAddFirewall] != "1")
        {
            return;
        }

        // The rule is deleted by name before it is added, so repeated starts do not pile up
        // duplicate rules; the delete ends before the add starts, so it cannot remove the new rule.
        var processDelete = new Process();
        processDelete.StartInfo.FileName = Path.Combine(Environment.SystemDirectory, "netsh.exe");
        processDelete.StartInfo.Arguments = "advfirewall firewall delete rule name=\"GENIUS TOOLS Starter Control Service\"";
        processDelete.StartInfo.CreateNoWindow = true;
        processDelete.StartInfo.UseShellExecute = false;
        processDelete.Start();
        processDelete.WaitForExit();

        var port = GTGlobals.Config[GTServiceConfig.ServiceRestPort];
        // The port must parse as an integer from 1 to 65535: "8080" passes, while "0" or "70000"
        // is rejected, and the old rule stays deleted in that case.
        if (!int.TryParse(port, out var portNumber) || portNumber is < 1 or > 65535)
        {
            Logger.Warn("Invalid port '{0}' configured. Firewall rule not added.", port);
            return;
        }

        var processAdd = new Process();
        processAdd.StartInfo.FileName = Path.Combine(Environment.SystemDirectory, "netsh.exe");
        processAdd.StartInfo.Arguments = $"advfirewall firewall add rule name=\"GENIUS TOOLS Starter Control Service\" protocol=TCP dir=in localport={portNumber} security=notrequired action=allow profile=any enable=yes";
        processAdd.StartInfo.CreateNoWindow = true;
        processAdd.StartInfo.UseShellExecute = false;
        // Unlike the delete, the add is not awaited, so startup continues while netsh runs.
        processAdd.Start();
    }

    /// <summary>
    /// A file named .restart in the working directory triggers a self-restart through the updater;
    /// returning true makes the loop end.
    /// </summary>
    private bool CheckRestartMarker()
    {
        var marker = Path.Combine(Environment.CurrentDirectory, ".restart");
        if (!File.Exists(marker))
        {
            return false;
        }

        Logger.Info("Restart marker detected. Control service will be restarted.");
        RestartControlService();
        return true;
    }

    /// <summary>
    /// Only the main instance creates the connection controller; both kinds get a connection
    /// holder, with the flag true only on the main instance.
    /// </summary>
    private void ConfigureWebApi()
    {
        if (GTGlobals.Config.IsMain)
        {
            _apiController = new GTConnectionController();
            GTGlobals.ConnectionHolder = new GTConnectionHolder(true);
        }
        else
        {
            GTGlobals.ConnectionHolder = new GTConnectionHolder(false);
        }
    }

    /// <summary>
    /// The stop code is only logged; the host is stopped the same way for any code.
    /// </summary>
    private void DoStop(int stopCode)
    {
        try
        {
            Logger.Info("Stopping service with code {0}", stopCode);
            _hostApplicationLifetime?.StopApplication();
        }
        catch
        {
            // Ignore we are already shutting down
        }
    }

    /// <summary>
    /// For each *.done file in the conf folder, the main instance deletes it locally, while other
    /// instances call DeleteConfMethod on the main connection with the bare file name. A failure on
    /// one file is logged and the remaining files are still processed.
    /// </summary>
    private void HandleDoneFiles()
    {
        var confPath = Path.GetFullPath("conf");
        if (!Directory.Exists(confPath))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(confPath, "*.done"))
        {
            try
            {
                var fileName = Path.GetFileName(file);
                if (GTGlobals.Config.IsMain)
                {
                    Logger.Debug("Deleting done marker {0}", file);
                    GTFileUtil.DeleteFile(file);
                    continue;
                }

                GTGlobals.ConnectionHolder.MainConnection.DoInvoke(GTConnectionConsts.DeleteConfMethod, fileName);
            }
            catch (Exception e)
            {
                Logger.Error("Could not process done file {0}. \nError: {1}", file, e);
            }
        }
    }

    /// <summary>
    /// Returns true only for an existing file that passes GTSigVerify.CheckSignature. A file that
    /// exists but fails is moved, overwriting, into an unknown folder beside the executable, so
    /// later checks find no file and return false; a failed move is only logged.
    /// </summary>
    private static bool IsExeValid(string path, string exeName)
    {
        var exe = Path.Combine(path, exeName);
        if (!File.Exists(exe))
        {
            return false;
        }

        if (VerifySignature.GTSigVerify.CheckSignature(exe))
        {
            return true;
        }

        Logger.Warn("Signature check failed for {0}. Moving to 'unknown' folder.", exeName);
        var destination = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "unknown");
        var destinationFile = Path.Combine(destination, exeName);

        try
        {
            Directory.CreateDirectory(destination);
            File.Move(exe, destinationFile, true);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to move untrusted file {0}.", exe);
        }

        return false;
    }

    /// <summary>
    /// The name is compared ignoring case, and any error while listing services counts as not
    /// registered, which leads BuildManagedComponents into a restart.
    /// </summary>
    private static bool IsServiceRegistered(string serviceName)
    {
        try
        {
            return ServiceController.GetServices(Environment.MachineName)
                .Any(service => service.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Could not determine whether service {0} is registered.", serviceName);
            return false;
        }
    }

    /// <summary>
    /// The log header and the firewall step run even when the configuration could not be read.
    /// </summary>
    private async Task Prepare()
    {
        GTGlobals.Config = new GTServiceConfig();

        PrintLogHeader();
        CheckFirewallSetting();

        if (!GTGlobals.Config.ConfRight)
        {
            Logger.Error("The configuration file could not be read.");
            // An already-cancelled token lets base.StopAsync return without waiting for
            // ExecuteAsync, which is the method calling this.
            await StopAsync(new CancellationToken(true));
            DoStop(-1);
        }
    }

    /// <summary>
    /// Each line centres its text in 64 columns. With a 10-character title, 27 spaces go on each
    /// side, so line1 is 2+27+10+27 = 66 long and the padding is 0. With an 11-character title,
    /// integer division gives 26 per side, line1 is 65 long, and the padding adds the missing
    /// space.
    /// </summary>
    private static void PrintLogHeader()
    {
        Logger.Info("*{0}*", new string('*', 66));
        Logger.Info("*{0}*", new string(' ', 66));
        Logger.Info("*{0}*", new string(' ', 66));
        var title = GTAppConsts.ControlServiceName;
        var line1 = "* " + new string(' ', ((64 - title.Length) / 2)) + title + new string(' ', ((64 - title.Length) / 2));
        Logger.Info(HeaderFormat, line1, new string(' ', 66 - line1.Length));

        var version = $"Version: {typeof(GTStarterControlService).Assembly.GetName().Version}";
        // The build line comes from the file version of the control service executable, which can
        // differ from the assembly version logged above.
        var fileVersionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GTAppConsts.ControlServiceExe));

        var build = $"Build: {fileVersionInfo.FileVersion}";
        var line2 = "* " + new string(' ', ((64 - version.Length) / 2)) + version + new string(' ', ((64 - version.Length) / 2));
        var buildLine = "* " + new string(' ', ((64 - build.Length) / 2)) + build + new string(' ', ((64 - build.Length) / 2));
        Logger.Info(HeaderFormat, line2, new string(' ', 66 - line2.Length));
        Logger.Info(HeaderFormat, buildLine, new string(' ', 66 - buildLine.Length));
        Logger.Info("*{0}*", new string(' ', 66));

        var mode = $"Mode: {GTGlobals.Config[GTServiceConfig.ServiceType]} ";
        var line3 = "* " + new string(' ', ((64 - mode.Length) / 2)) + mode + new string(' ', ((64 - mode.Length) / 2));
        Logger.Info(HeaderFormat, line3, new string(' ', 66 - line3.Length));
        Logger.Info("*{0}*", new string(' ', 66));

        // The "G" format gives the current culture's general date and long time.
        var date = $"{DateTime.Now:G}";
        var line4 = "* " + new string(' ', ((64 - date.Length) / 2)) + date + new string(' ', ((64 - date.Length) / 2));
        Logger.Info(HeaderFormat, line4, new string(' ', 66 - line4.Length));

        var processor = $"Processor count: {Environment.ProcessorCount}";
        var line5 = "* " + new string(' ', ((64 - processor.Length) / 2)) + processor + new string(' ', ((64 - processor.Length) / 2));
        Logger.Info(HeaderFormat, line5, new string(' ', 66 - line5.Length));

        Logger.Info("*{0}*", new string(' ', 66));
        Logger.Info("*{0}*", new string('*', 66));

        Logger.Info("Computername: {0}", Environment.MachineName);
    }

    /// <summary>
    /// Launches the updater from the executable folder without waiting for it or keeping its
    /// handle, then asks the host to stop with code 0.
    /// </summary>
    private void RestartControlService()
    {
        var updaterStart = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GARDENORUpdater.exe");

        var processStartInfo = new ProcessStartInfo(updaterStart)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            WorkingDirectory = Environment.CurrentDirectory
        };

        _ = Process.Start(processStartInfo);
        Logger.Info("Shutting down");
        DoStop(0);
    }

    /// <summary>
    /// Components with an exe name start only after their file passes IsExeValid; an empty exe name
    /// skips the check.
    /// </summary>
    private static void StartComponent(IGTManagedComponent component)
    {
        if (!component.ExeName.IsEmpty() && !IsExeValid(component.SoftwarePath, component.ExeName))
        {
            Logger.Warn("Skipping start of {0}: exe validation failed.", component.Name);
            return;
        }

        component.Start();
    }

    /// <summary>
    /// Each stop is tried separately so that one failing component does not leave the others
    /// running.
    /// </summary>
    private void StopComponents()
    {
        foreach (var component in _managedComponents!)
        {
            Logger.Info("Stopping component {0}.", component.Name);
            try
            {
                component.Stop();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Could not stop component {0}.", component.Name);
            }
        }
    }
}
