using quamebex.Config;
using Microsoft.AspNetCore.SignalR.Client;
using Shared.Connection.Builder;
using System;

namespace quamebex.Connection.Builder
{
    public class GTSatelliteConnection : GTServiceConnection
    {
        #region Constructors

        public GTSatelliteConnection(bool isMain) : base("/satellite")
        {
            if (isMain) return;

            Connection.On<string>("SyncSat", OnSyncSat);
            Connection.On("SyncNow", OnSyncNow);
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
            if (!string.Equals(GTServiceConfig.ComputerName, name, StringComparison.OrdinalIgnoreCase)) return;

            Logger.Info("sync satellite {0}", name);
            DoSyncAll();
        }

        #endregion
    }
}
