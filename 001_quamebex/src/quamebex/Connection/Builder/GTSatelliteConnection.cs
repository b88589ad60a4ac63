/*
 * Handles sync requests on the satellite endpoint, registered only on non-main instances; both
 * calls end in the inherited DoSyncAll, which triggers every sync job.
 */
using quamebex.Config;
using Microsoft.AspNetCore.SignalR.Client;
using Shared.Connection.Builder;
using System;
using Shared.Connection;

namespace quamebex.Connection.Builder
{
    public class GTSatelliteConnection : GTServiceConnection
    {
        #region Constructors

        public GTSatelliteConnection(bool isMain) : base(GTConnectionConsts.SatelliteEndpoint)
        {
            if (isMain) return;

            Connection.On<string>(GTConnectionConsts.SyncSatMethod, OnSyncSat);
            Connection.On(GTConnectionConsts.SyncNowMethod, OnSyncNow);
        }

        #endregion

        #region Private Methods

        private void OnSyncNow()
        {
            Logger.Info("sync now");
            DoSyncAll();
        }

        private void OnSyncSat(string name)
        {
            // The targeted call carries a computer name, and only the matching machine syncs; the
            // comparison ignores case, so "PC01" matches "pc01".
            if (!string.Equals(GTServiceConfig.ComputerName, name, StringComparison.OrdinalIgnoreCase)) return;

            Logger.Info("sync satellite {0}", name);
            DoSyncAll();
        }

        #endregion
    }
}
