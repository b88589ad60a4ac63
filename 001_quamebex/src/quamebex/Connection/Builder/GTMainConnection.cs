using quamebex.Quartz;
using Microsoft.AspNetCore.SignalR.Client;
using Shared.Connection.Builder;

namespace quamebex.Connection.Builder
{
    public class GTMainConnection : GTServiceConnection
    {
        #region Constructors

        public GTMainConnection(bool isMain) : base("/main")
        {
            if (!isMain) return;

            Connection.On<string>("SyncSatShare", OnSyncSatShare);
            Connection.On("SyncSharesNow", OnSyncSharesNow);
        }

        #endregion

        #region Private Methods

        private void OnSyncSatShare(string name)
        {
            Logger.Info("sync satellite share {0}", name);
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
