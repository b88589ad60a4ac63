/*
 * Quartz job that fetches a GTSatelliteShareQueue from its JobDataMap under "shareQueue" and calls
 * SyncNow. DisallowConcurrentExecution keeps Quartz from running this job detail twice at once,
 * and each exception is logged instead of reaching the scheduler.
 */
using quamebex.FileWatcher.Queue;
using NLog;
using Quartz;
using System;
using System.Threading.Tasks;

namespace quamebex.Sync
{
    [DisallowConcurrentExecution]
    public class GTSatelliteSyncJob : IJob
    {

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                var dataMap = context.JobDetail.JobDataMap;

                var queue = (GTSatelliteShareQueue)dataMap["shareQueue"];

                queue.SyncNow();
                await Task.Delay(1);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                Logger.Error(e.Message);
            }
        }
    }
}
