/*
 * Schedules the recurring GTSyncJob through GTQuartzScheduler from a dedicated thread, which
 * builds the job and its trigger, starts it and then blocks on a ManualResetEvent. When a sync
 * time is configured, the job runs daily at that UTC time; otherwise it runs every N minutes,
 * starting now. Stop removes the job, releases the event and interrupts the thread, while Dispose
 * only frees the event and interrupts.
 */
using quamebex.Quartz;
using Shared.Extensions;
using NLog;
using Quartz;
using System;
using System.Threading;
using quamebex.Config;

namespace quamebex.Sync
{
    public class GTSyncInitializer : IDisposable
    {

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly Thread _thread;
        private ManualResetEvent _waitEvent;

        public IJobDetail Job { get; private set; }
        private JobKey JobKey { get; set; }

        public ITrigger Trigger { get; private set; }

        #region .ctor

        public GTSyncInitializer()
        {
            // A new Thread is a foreground thread by default, so while parked on the event it
            // keeps the process alive until Stop or Dispose releases it.
            _thread = new Thread(() =>
            {
                JobKey = new JobKey("Main", "Syncer");
                Job = JobBuilder.Create<GTSyncJob>().WithIdentity(JobKey).Build();

                var triggerBuilder = TriggerBuilder.Create()
                    .WithIdentity(new TriggerKey("Main", "Syncer"));

                if (GTGlobals.Config.TryGetValue(GTServiceConfig.ServiceSyncTime, out var syncTime) &&
                    !syncTime.IsEmpty())
                {
                    // The format is hour or hour:minute, both integers, or int.Parse throws.
                    // Example: "2:30" gives the cron "0 30 2 * * ?", firing at 02:30 UTC each day,
                    // and "7" gives minute 0. The cron fields are seconds, minutes, hours, day of
                    // month, month and day of week, with ? for no specific weekday.
                    var parts = syncTime.Trim().Split(':');
                    var hour  = int.Parse(parts[0]);
                    var minute = parts.Length > 1 ? int.Parse(parts[1]) : 0;

                    Trigger = triggerBuilder
                        .WithCronSchedule($"0 {minute} {hour} * * ?", cron =>
                            cron.InTimeZone(TimeZoneInfo.Utc))
                        .Build();
                    Logger.Info("Scheduled sync daily at {0:D2}:{1:D2}", hour, minute);
                }
                else
                {
                    // Without a sync time, an interval setting in whole minutes is used, with a
                    // default of 60, and the first run fires immediately.
                    var interval = GTGlobals.Config.TryGetValue(GTServiceConfig.ServiceSyncInterval, out var intervalStr)
                        ? int.Parse(intervalStr)
                        : 60;
                    Trigger = triggerBuilder
                        .WithSimpleSchedule(s => s.WithIntervalInMinutes(interval).RepeatForever())
                        .StartNow()
                        .Build();
                    Logger.Info("Scheduled sync every {0} minutes", interval);
                }


#pragma warning disable CS4014
                // The call is not awaited, so the thread goes straight on to create the wait
                // event; a fault in the returned task is not observed here.
                GTQuartzScheduler.GetInstance().StartJobAsync(Job, Trigger, true).ConfigureAwait(false);
#pragma warning restore CS4014
                // The event is created only after scheduling starts. Stop called before that point
                // finds it null, and the exception is swallowed. The interrupt of Stop or Dispose
                // also ends the wait.
                _waitEvent = new ManualResetEvent(false);
                try
                {
                    _waitEvent.WaitOne();
                }
                catch (ThreadInterruptedException)
                {
                }
            });
            _thread.Start();
        }

        #endregion


        #region Methods

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dispose does not unschedule the job; only Stop calls StopJob.
                _waitEvent?.Dispose();
            }
            try
            {
                _thread.Interrupt();
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }
        }


        public void Stop()
        {
            //shutdown quartz scheduler
            try
            {
                GTQuartzScheduler.GetInstance().StopJob(JobKey);
                _waitEvent.Set();
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }

            //interrupt thread;
            try
            {
                _thread.Interrupt();
                // Join waits at most 10 ms, so Stop may return before the thread has finished.
                _thread.Join(10);
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }
        }

        #endregion
    }
}
