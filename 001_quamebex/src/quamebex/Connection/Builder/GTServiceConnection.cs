using quamebex.Config;
using quamebex.Quartz;
using Microsoft.AspNetCore.SignalR.Client;
using Shared.Connection.Builder;

namespace quamebex.Connection.Builder
{
    public class GTServiceConnection : GTAbstractConnection
    {
        #region Constructors

        protected GTServiceConnection(string endpoint) : base(endpoint, GTServiceConfig.BaseUrl,
            "YOUR_CONNECTION_ACCESS_KEY")
        {
        }

        #endregion

        #region Protected Methods

        protected static void DoSyncAll()
        {
            GTQuartzScheduler.GetInstance().TriggerJobGroupAsync().ConfigureAwait(false);
        }

        #endregion
    }
}
