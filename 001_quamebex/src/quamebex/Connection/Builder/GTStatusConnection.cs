/*
 * Records satellite status reports, received over the status hub endpoint by the main instance
 * only, as one indented JSON file per satellite name under a results folder in the working
 * directory. Each of the four handlers gets the path from GenerateFileName, which loads an
 * existing file into _fileDict the first time that path is seen. The handler then updates the
 * cached record, stores it back and rewrites the whole file. Through _fileDict, a later message
 * merges with earlier ones, including those written before a restart. Failures are logged and
 * swallowed.
 */
using gardenor_control_service.Const;
using quamebex.Config;
using quamebex.Const;
using quamebex.Info;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using Shared.Connection.Builder;
using Shared.Extensions;
using Shared.Info;
using System;
using System.Collections.Generic;
using System.IO;
using Shared.Connection;
using Formatting = Newtonsoft.Json.Formatting;

namespace quamebex.Connection.Builder
{
    public class GTStatusConnection : GTAbstractConnection
    {
        #region Fields & Properties

        /// <summary>
        /// Keyed by full results file path, it holds the latest merged record for that satellite;
        /// GenerateFileName fills it lazily and every handler updates it.
        /// </summary>
        private readonly Dictionary<string, GTSatelliteInformationDto> _fileDict =
            new Dictionary<string, GTSatelliteInformationDto>();

        #endregion

        #region Constructors

        public GTStatusConnection(bool isMain) : base(GTConnectionConsts.StatusEndpoint, GTServiceConfig.BaseUrl,
            GTSecurityConsts.SignalRApiKey)
        {
            // Non-main instances open the connection but register no handlers, so they never write
            // results files.
            if (!isMain) return;

            Connection.On<string, GTSatelliteInformationDto>(GTConnectionConsts.SendStatusMethod, OnSendStatus);
            Connection.On<string, GTShutdownInfoDto>(GTConnectionConsts.SendShutdownInfoMethod, OnSendShutdownInfo);
            Connection.On<string, string>(GTConnectionConsts.UpdateStatusMethod, OnUpdateStatus);
            Connection.On<string, GTUpdateInformationDto>(GTConnectionConsts.SendSyncStatusMethod, OnSendSyncStatus);
        }

        #endregion

        #region Private Methods

        private string GenerateFileName(string name)
        {
            // Creates the results folder on demand; for name "sat1" the path is
            // <cwd>/results/gardenor_satellite_info_sat1.json.
            var resultDir = Path.Combine(Directory.GetCurrentDirectory(), "results");
            if (!Directory.Exists(resultDir))
                Directory.CreateDirectory(resultDir);

            var fileName = Path.Combine(resultDir, GTSyncConsts.ResultFilePrefix + name + ".json");

            // A file left from an earlier run is loaded only while its path is not cached yet, so
            // it is read at most once per path per instance.
            if (!_fileDict.ContainsKey(fileName) && File.Exists(fileName))
                _fileDict[fileName] =
                    JsonConvert.DeserializeObject<GTSatelliteInformationDto>(File.ReadAllText(fileName));

            return fileName;
        }

        private void OnSendShutdownInfo(string name, GTShutdownInfoDto shutDownInfo)
        {
            try
            {
                Logger.Debug("on send shutdown info");
                var fileName = GenerateFileName(name);

                // A shutdown for an unknown satellite starts a fresh record.
                if (!_fileDict.TryGetValue(fileName, out var msg))
                    msg = new GTSatelliteInformation();

                msg.LastShutdown = shutDownInfo.ShutDownTime;
                msg.ShutdownReason = shutDownInfo.ErrorMessage;
                msg.Status = "Stopped";

                _fileDict[fileName] = msg;

                // CreateText truncates any existing file, so after each write the file holds just
                // the serialized record.
                using (var sw = File.CreateText(fileName))
                {
                    sw.Write(JsonConvert.SerializeObject(msg, Formatting.Indented));
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Could not write results file for {name}. Error: {e}");
            }
        }

        private void OnSendStatus(string name, GTSatelliteInformationDto newStatus)
        {
            try
            {
                Logger.Debug("send status for " + name);
                var fileName = GenerateFileName(name);

                // The incoming status replaces the cached record wholesale, so fields absent from
                // it would be lost; the block below carries three of them over.
                if (_fileDict.TryGetValue(fileName, out var msg))
                {
                    // Things that only need to be written at start up but do not get set later
                    if (newStatus.LastSyncTime.IsEmpty()) newStatus.LastSyncTime = msg.LastSyncTime;
                    if (newStatus.ShutdownReason.IsEmpty()) newStatus.ShutdownReason = msg.ShutdownReason;
                    if (newStatus.LastShutdown.IsEmpty()) newStatus.LastShutdown = msg.LastShutdown;
                }

                _fileDict[fileName] = newStatus;

                using (var sw = File.CreateText(fileName))
                {
                    sw.Write(JsonConvert.SerializeObject(newStatus, Formatting.Indented));
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Could not write results file for {name}. Error: {e}");
            }
        }

        private void OnSendSyncStatus(string name, GTUpdateInformationDto updateInfo)
        {
            try
            {
                Logger.Debug("send sync status for " + name);
                var fileName = GenerateFileName(name);

                // Sync status is recorded only for a satellite that already has both a cached
                // record and a file, so it is dropped until a status, shutdown or update message
                // has created one.
                if (!_fileDict.TryGetValue(fileName, out var msg) || !File.Exists(fileName))
                    return;

                msg.LastSyncTime = updateInfo.LastSyncTime;
                msg.Status = "Running";
                // Keyed by environment name, so a later report for the same environment replaces
                // the earlier one.
                msg.EnvInfo[updateInfo.EnvName] = updateInfo;

                _fileDict[fileName] = msg;

                using (var sw = File.CreateText(fileName))
                {
                    sw.Write(JsonConvert.SerializeObject(msg, Formatting.Indented));
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Could not write results file for {name}. Error: {e}");
            }
        }

        private void OnUpdateStatus(string name, string updateStatus)
        {
            try
            {
                Logger.Debug("send update status {0}", updateStatus);
                var fileName = GenerateFileName(name);

                if (!_fileDict.TryGetValue(fileName, out var msg))
                    msg = new GTSatelliteInformation();

                // An empty status string is stored as "Running".
                msg.Status = updateStatus.IsEmpty() ? "Running" : updateStatus;

                _fileDict[fileName] = msg;

                using (var sw = File.CreateText(fileName))
                {
                    sw.Write(JsonConvert.SerializeObject(msg, Formatting.Indented));
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Could not write results file for {name}. Error: {e}");
            }
        }

        #endregion
    }
}
