/*
 * Hosts the sync service as a .NET background service. StartAsync sets the working directory, sets
 * up logging and writes an embedded DLL; ExecuteAsync then loads the configuration and license.
 * After that it starts either main mode, which registers satellite shares from conf files and
 * creates a file watcher, or satellite mode, which reports status and schedules syncing. Most
 * shared state lives in GTGlobals, filled in a fixed order: Config, then LicenseManager and
 * CadDepot, then ConnectionHolder and SatelliteShares. StopAsync releases the license, stops
 * whichever component was started and closes connections; fatal errors call DoStop, which asks the
 * host to stop.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.SignalR.Client;
using quamebex.Config;
using quamebex.Connection;
using quamebex.FileWatcher;
using quamebex.Info;
using quamebex.Lics;
using quamebex.Sync;
using quamebex.Update;
using Shared.Extensions;
using Quartz;
using NLog;
using NLog.Config;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Connection;
using Shared.Const;

namespace quamebex
{
    public class GTStarterSyncService : BackgroundService
    {
        #region Fields
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created only in main mode, while _syncInitializer is created only in satellite mode, so
        /// StopAsync reaches each through a null-conditional call.
        /// </summary>
        private GTFileWatcherController _fileWatcherController;
        private GTSyncInitializer _syncInitializer;
        /// <summary>
        /// Follows a centred text and a run of filler spaces, closing each banner line with " *" so
        /// every line comes to 68 characters.
        /// </summary>
        private const string HeaderFormat = "{0}{1} *";
        private readonly IHostApplicationLifetime _hostApplicationLifetime;

        #endregion


        #region .ctor

        public GTStarterSyncService(IHostApplicationLifetime lifetime)
        {
            _hostApplicationLifetime = lifetime;
        }

        #endregion

        #region Methods

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Registered before any other step, so unhandled exceptions from anywhere later in the
            // process reach the logging handler.
            AppDomain.CurrentDomain.UnhandledException +=
                GTGlobals.LogConfiguration.CurrentDomain_UnhandledException;
            // Published so other classes, such as GTUpdateManager, can ask the host to stop
            // without a reference to this service.
            GTGlobals.DoStop = DoStop;
            try
            {
                // Prepare sets GTGlobals.Config, which the IsMain check right after reads.
                await Prepare();
                if (GTGlobals.Config.IsMain)
                {
                    GTGlobals.ConnectionHolder = new GTConnectionHolder(true);
                    StartMain();
                }
                else
                {
                    // A satellite checks out its license before building connections; if this
                    // throws, no connection holder is created and SendSatelliteStartStatus in the
                    // catch sends nothing.
                    GTGlobals.LicenseManager.CheckOutLicense();
                    GTGlobals.ConnectionHolder = new GTConnectionHolder(false);
                    StartSatellite();
                    // Reached only when startup succeeded; the failure report is sent from the
                    // catch block instead.
                    SendSatelliteStartStatus(true, string.Empty);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
                Logger.Error(e.Message);
                if (!GTGlobals.Config.IsMain)
                {
                    SendSatelliteStartStatus(false, e.Message);
                }
                // The code -1 only appears in the log; DoStop asks the host to stop and execution
                // falls through to the wait loop, which ends when the host cancels stoppingToken.
                DoStop(-1);
            }
            // Keeps ExecuteAsync alive until shutdown; Task.Delay throws TaskCanceledException
            // once the token is cancelled, which ends the method.
            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(1000, stoppingToken);
            }
        }

        public override async Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Relative paths used later, such as the conf folder in ReadShareConfigs and
                // DeleteMainConfFile and the restart marker in GTSyncer, resolve against the
                // executable folder because of this.
                Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            }
            catch
            {
                throw new IOException("Can not get location of executable.");
            }
            // Logging is configured before the first log call below.
            GTGlobals.LogConfiguration.ConfigureLogging();
            try
            {
                // A failure to write the DLL is only logged and startup continues.
                GTResourceExtractor.Extract(Properties.Resources.gt_user_x86e_win64,
                    Directory
                        .GetParent(AppDomain.CurrentDomain.BaseDirectory)
                        .FullName, "gt_user_x86e_win64.dll");
            }
            catch (Exception e)
            {
                Logger.Error("Can not write {0}. \nError: {1}", "gt_user_x86e_win64.dll",
                    e);
            }
            Logger.Info("Started");
            // base.StartAsync launches ExecuteAsync in the background.
            await base.StartAsync(cancellationToken);
        }

        /// <summary>
        /// Shutdown order: release the license, stop the watcher and scheduler, then close
        /// connections. Exceptions are logged; a failed license release does not keep the rest
        /// from stopping, and base.StopAsync always runs.
        /// </summary>
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            try
            {
                Logger.Info("Stopping service.");
                try
                {
                    GTLicenseManager.UnLoad();
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
                Logger.Info("Stopping caddepot watcher");
                _fileWatcherController?.Stop();
                _syncInitializer?.Stop();
                if (!GTGlobals.Config.IsMain)
                {
                    var conClosed = false;
                    // The handler is registered before the shutdown info is sent so a quick reply
                    // is not missed; it closes the connections and sets the flag polled below. If
                    // ConnectionHolder was never created, this dereference throws and the outer
                    // catch logs it.
                    GTGlobals.ConnectionHolder.StatusConnection.Connection.On("ReceivedShutdownInfo",
                        () => 
                        {
                            GTGlobals.ConnectionHolder?.CloseConnections();
                            conClosed = true; 
                        });
                    var shutdownInfo = new GTShutdownInfo
                    {
                        ErrorMessage = "Stopping caddepot watcher",
                        ShutDownTime = DateTime.UtcNow.ToString()
                    };
                    shutdownInfo.SendShutdownInfo();
                    // Polls once a second for at most 15 seconds; if no reply arrives, this path
                    // returns without closing the connections.
                    for (var i = 0; i < 15 && !conClosed; i++)
                    {
                        await Task.Delay(1000);
                    }
                }
                else
                {
                    GTGlobals.ConnectionHolder?.CloseConnections();
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            finally
            {
                await base.StopAsync(cancellationToken);
            }
        }

        #endregion


        #region Helpers

        /// <summary>
        /// A share is registered only when its destination folder exists or can be created. Stale
        /// environment cleanup runs in the background and is not awaited; a failure is logged.
        /// </summary>
        private static void AddShare(GTShareConfig share, List<string> allEnvironments)
        {
            if (!CheckSatSharePath(share))
                return;
            GTGlobals.SatelliteShares.Add(share);
            DeleteFalseSharesAsync(share, allEnvironments).ContinueWith(task => Logger.Error(
                "Could not delete false shares of {0}. \nError: {1}", share[GTShareConfig.ServiceSatShare], task.Exception),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Checks and creates the folder through the share's own destination handler; a creation
        /// failure is logged and gives false.
        /// </summary>
        private static bool CheckSatSharePath(GTShareConfig share)
        {
            //create share path if it doesnt exist
            if (share.ShareSyncWorker.DestinationHandler.DirExists(share[GTShareConfig.ServiceSatShare]))
                return true;

            try
            {
                share.ShareSyncWorker.DestinationHandler.CreateDirectory(share[GTShareConfig.ServiceSatShare]);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Share directory {0} does not exist and could not be created. \nError: {1}",
                    share[GTShareConfig.ServiceSatShare], e);
                return false;
            }
        }

        private static async Task DeleteFalseSharesAsync(GTShareConfig share, List<string> allEnvironments)
        {
            // Task.Run moves the folder listing and deletions off the caller's thread; AddShare
            // attaches only a fault continuation.
            await Task.Run(() =>
            {
                ////delete falsely shared environments
                var shareEnvs = share.ShareSyncWorker.DestinationHandler.GetShareEnvs(share[GTShareConfig.ServiceSatShare]);

                // Example: CadDepot environments {A, B, C}, share folders {A, D}, whitelist "A,
                // B". The stale set is {D}, and the whitelist adds C (every environment outside
                // it), so {D, C} are candidates; only those that exist on the share are deleted.
                // Except drops duplicates, and an empty whitelist adds nothing.
                var envsToDelete = shareEnvs.Except(allEnvironments).ToList();
                //delete not whitelisted environments
                var whitelistEnvs = share[GTShareConfig.ServiceEnvWhiteList].Split(',', StringSplitOptions.TrimEntries);
                if (!share[GTShareConfig.ServiceEnvWhiteList].IsEmpty())
                    envsToDelete.AddRange(allEnvironments.Except(whitelistEnvs));

                foreach (var del in envsToDelete.Where(del =>
                             share.ShareSyncWorker.DestinationHandler.DirExists(
                                 share.ShareSyncWorker.DestinationHandler.Combine(share[GTShareConfig.ServiceSatShare],
                                     del))))
                    share.ShareSyncWorker.DestinationHandler.DeleteFolder(
                        share.ShareSyncWorker.DestinationHandler.Combine(share[GTShareConfig.ServiceSatShare], del), true);
            });
        }

        private static void DeleteMainConfFile()
        {
            try
            {
                // The path is relative to the current directory that StartAsync set; a missing
                // file is a no-op and any error is only logged.
                var path = System.IO.Path.GetFullPath(@"conf/gt_service_" + Environment.MachineName + ".conf");
                if (!File.Exists(path))
                    return;
                File.Delete(path);
                Logger.Info("Deleted user config for main server {0}", Environment.MachineName);
            }
            catch (Exception e)
            {
                Logger.Error("Error deleting user config for main server {0}: {1}", Environment.MachineName, e.Message);
            }
        }

        /// <summary>
        /// The code is only logged; any exception from the lifetime call is swallowed, so callers
        /// in catch blocks and in GTUpdateManager never see one.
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
            }
        }

        /// <summary>
        /// This overload reports the satellite itself at start; the one below reports each
        /// registered share from ReadShareConfigs.
        /// </summary>
        private static void SendSatelliteStatus()
        {
            var inf = new GTSatelliteInformation { Status = "Running" };
            inf.SendStatus();
        }

        private static void SendSatelliteStatus(GTShareConfig share)
        {
            var inf = new GTSatelliteInformation(share) { Status = "Running" };
            inf.SendStatus();
        }

        private async Task Prepare()
        {
            // Config is set first because PrintLogHeader and every later step read it.
            GTGlobals.Config = new GTServiceConfig();
            PrintLogHeader();
            if (GTGlobals.Config.ConfRight)
            {
                try
                {
                    GTGlobals.LicenseManager = new GTLicenseManager(false);
                }
                catch (Exception e)
                {
                    Logger.Error("Problems with license server. \nError: {0}", e);
                    // A license failure requests a stop but does not return, so Prepare still
                    // resolves CadDepot below.
                    DoStop(-9);
                }

                // The base directory ends with a separator, so GetParent yields the executable
                // folder itself and the two Parent steps climb from there. Example: C:\x\y\bin\
                // gives C:\x\y\bin, then C:\x\y, then C:\x, so CadDepot becomes C:\x\caddepot. Too
                // few ancestors give null and the throw below.
                var cadDepotDir = Directory
                    .GetParent(AppDomain.CurrentDomain.BaseDirectory)?.Parent?.Parent?.FullName;
                cadDepotDir = cadDepotDir?.TrimEnd('\\');
                if (cadDepotDir == null)
                    throw new InvalidOperationException("Can not find caddepot");
                GTGlobals.CadDepot = Path.Combine(cadDepotDir, "caddepot");
            }
            else
            {
                Logger.Error("The configuration file is not filled properly.");
                // An incomplete configuration runs the shutdown path at once with an already
                // cancelled token; Prepare then returns without setting LicenseManager or
                // CadDepot.
                await StopAsync(new CancellationToken(true));
            }
        }

        private static void PrintLogHeader()
        {
            Logger.Info("*{0}*", new string('*', 66));
            Logger.Info("*{0}*", new string(' ', 66));
            Logger.Info("*{0}*", new string(' ', 66));

            var strName = GTAppConsts.SyncServiceName;
            // Each banner line is "* ", pad, text, pad, then the filler and " *" from
            // HeaderFormat, 68 characters in all. Example: a 20-character text gets pads of 22, so
            // sName is 66 and the filler is empty; a 21-character text gets pads of 21, sName 65,
            // filler 1. Texts must fit in 64 characters, or the filler count goes negative and new
            // string throws.
            var sName = "* " + new string(' ', (64 - strName.Length) / 2) + strName +
                        new string(' ', (64 - strName.Length) / 2);
            Logger.Info(HeaderFormat, sName, new string(' ', 66 - sName.Length));

            // The assembly version and the file version of the service executable are shown
            // separately; GetVersionInfo reads the file named by GTAppConsts.SyncServiceExe in the
            // executable folder.
            var strMainVersion = $"Version: {typeof(GTStarterSyncService).Assembly.GetName().Version}";
            var syncServiceExe =
                FileVersionInfo.GetVersionInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    GTAppConsts.SyncServiceExe));
            var strServiceVersion = "Build: " + syncServiceExe.FileVersion;
            var sMainVersion = "* " + new string(' ', (64 - strMainVersion.Length) / 2) + strMainVersion +
                               new string(' ', (64 - strMainVersion.Length) / 2);
            var sServiceVersion = "* " + new string(' ', (64 - strServiceVersion.Length) / 2) + strServiceVersion +
                                  new string(' ', (64 - strServiceVersion.Length) / 2);
            Logger.Info(HeaderFormat, sMainVersion, new string(' ', 66 - sMainVersion.Length));
            Logger.Info(HeaderFormat, sServiceVersion, new string(' ', 66 - sServiceVersion.Length));

            Logger.Info("*{0}*", new string(' ', 66));
            var strMode = "Mode: " + GTGlobals.Config[GTServiceConfig.ServiceType] + " ";
            var sMode = "* " + new string(' ', (64 - strMode.Length) / 2) + strMode +
                        new string(' ', (64 - strMode.Length) / 2);
            Logger.Info(HeaderFormat, sMode, new string(' ', 66 - sMode.Length));

            Logger.Info("*{0}*", new string(' ', 66));
            // The G format follows the current culture, so the length of this line, and with it
            // the padding, varies by culture.
            var startTime = $"{DateTime.Now:G}";
            var sTime = "* " + new string(' ', (64 - startTime.Length) / 2) + startTime +
                        new string(' ', (64 - startTime.Length) / 2);
            Logger.Info(HeaderFormat, sTime, new string(' ', 66 - sTime.Length));
            var strProcessorCount = $"Processor count: {Environment.ProcessorCount}";
            var sProcessorCount = "* " + new string(' ', (64 - strProcessorCount.Length) / 2) + strProcessorCount +
                                  new string(' ', (64 - strProcessorCount.Length) / 2);
            Logger.Info(HeaderFormat, sProcessorCount, new string(' ', 66 - sProcessorCount.Length));

            Logger.Info("*{0}*", new string(' ', 66));
            Logger.Info("*{0}*", new string('*', 66));

            Logger.Info("Computername: {0}", Environment.MachineName);
        }

        private void ReadShareConfigs()
        {
            // Lists the folders directly under CadDepot, so Prepare must have set CadDepot;
            // AddShare compares share contents against this list.
            var allEnvironments = new DirectoryInfo(GTGlobals.CadDepot).EnumerateDirectories().Select(x => x.Name)
                .ToList();

            // Matches share files in the conf folder under the current directory; each file checks
            // out the license again, and the return value is not read.
            foreach (var shareConfigFile in Directory.EnumerateFiles("conf", "gt_service_share_*.cfg"))
            {
                GTGlobals.LicenseManager.CheckOutLicense();
                var gtShareConfig = new GTShareConfig(shareConfigFile);
                // A share without a satellite path is logged and skipped; one whose folder can't
                // be found or created is dropped inside AddShare.
                if (!gtShareConfig[GTShareConfig.ServiceSatShare].IsEmpty())
                {
                    AddShare(gtShareConfig, allEnvironments);
                }
                else
                {
                    Logger.Error("{0} isn't filled properly. The path for service.satellite.share is missing.",
                        shareConfigFile);
                }
            }

            if (GTGlobals.SatelliteShares.Count == 0)
            {
                Logger.Info("No satellite shares");
                return;
            }

            // Status is sent only after all files are read, so shares rejected by AddShare are not
            // reported.
            foreach (var share in GTGlobals.SatelliteShares)
            {
                Logger.Info("Found satellite share {0}, path: {1}, handled via {2}", share[GTShareConfig.ServiceShareName],
                    share[GTShareConfig.ServiceSatShare], share[GTShareConfig.ServiceSyncHandler]);

                SendSatelliteStatus(share);
                if (!share[GTShareConfig.ServiceEnvWhiteList].IsEmpty())
                    Logger.Info("Following Environments will be shared: {0}",
                        share[GTShareConfig.ServiceEnvWhiteList]);
            }
        }

        private static void SendSatelliteStartStatus(bool startSucceeded, string errorMessage)
        {
            // Returns quietly when startup failed before the holder or its main connection
            // existed, so the catch in ExecuteAsync can call this in either case.
            if (GTGlobals.ConnectionHolder == null || GTGlobals.ConnectionHolder.MainConnection == null)
                return;
            GTGlobals.ConnectionHolder.MainConnection
                .DoInvoke(GTConnectionConsts.SatStartedMethod, GTServiceConfig.ComputerName, startSucceeded, errorMessage);
        }

        private void StartMain()
        {
            // Shares are registered in GTGlobals.SatelliteShares before the watcher controller is
            // constructed; the main config file is deleted last.
            ReadShareConfigs();
            _fileWatcherController = new GTFileWatcherController();
            DeleteMainConfFile();
        }

        private void StartSatellite()
        {
            // Status goes out before the initializer is built; its constructor starts its own
            // thread and returns at once.
            SendSatelliteStatus();
            _syncInitializer = new GTSyncInitializer();
        }

        #endregion
    }
}
