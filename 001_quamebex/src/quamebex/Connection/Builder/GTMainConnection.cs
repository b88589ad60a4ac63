/*
 * Handles two hub calls on the main endpoint, and only when built as the main instance: one
 * triggers the scheduled job of a single satellite share by name, the other triggers all sync jobs
 * through the inherited DoSyncAll.
 */
using quamebex.Quartz;
using Microsoft.AspNetCore.SignalR.Client;
using Shared.Connection.Builder;
using Shared.Connection;

namespace quamebex.Connection.Builder
{
    public class GTMainConnection : GTServiceConnection
    {
        #region Constructors

        public GTMainConnection(bool isMain) : base(GTConnectionConsts.MainEndpoint)
        {
            if (!isMain) return;

            Connection.On<string>(GTConnectionConsts.SyncSatShareMethod, OnSyncSatShare);
            Connection.On(GTConnectionConsts.SyncSharesNowMethod, OnSyncSharesNow);
        }

        #endregion

        #region Private Methods

        private void OnSyncSatShare(string name)
        {
            Logger.Info("sync satellite share {0}", name);
            // The trigger task is not awaited, so the handler returns at once.
            GTQuartzScheduler.GetInstance().TriggerSatJobAsync(name).ConfigureAwait(false);
        }

        private void OnSyncSharesNow()
        {
            Logger.Info("sync shares now");
            DoSyncAll();
        }

        #endregion
    }
}
