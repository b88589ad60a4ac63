/*
 * Base for the main and satellite hub connections: binds an endpoint to the configured base URL
 * and SignalR API key, and offers DoSyncAll to their handlers.
 */
using gardenor_control_service.Const;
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
            GTSecurityConsts.SignalRApiKey)
        {
        }

        #endregion

        #region Protected Methods

        protected static void DoSyncAll()
        {
            // Not awaited; the continuation runs only when triggering fails, and it logs the
            // exception.
            GTQuartzScheduler.GetInstance().TriggerJobGroupAsync().ContinueWith(task =>
                Logger.Error("Could not trigger the sync jobs. \nError: {0}", task.Exception),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        #endregion
    }
}
