/*
 * Gives a fixed five-minute delay for every reconnect attempt; because it never returns null,
 * SignalR never stops retrying.
 */
using Microsoft.AspNetCore.SignalR.Client;

namespace Shared.Connection.Builder
{
    public class GTRetryPolicy :IRetryPolicy {
        private const int ReconnectTime = 5;


        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {
            return TimeSpan.FromMinutes(ReconnectTime);
        }
    }
}
