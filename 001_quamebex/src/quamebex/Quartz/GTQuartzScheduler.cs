/*
 * Wraps one process-wide Quartz scheduler. The static instance is built on first use of the class,
 * and its constructor starts an asynchronous startup that creates and starts the scheduler.
 * StartJobAsync waits for that startup before scheduling. The pause, stop and trigger methods use
 * the scheduler field directly, so they expect startup to have finished already. Jobs for share
 * synchronization are found by the SatShare text in their group name.
 */
namespace quamebex.Quartz
{
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.Linq;
	using System.Threading.Tasks;
	using global::Quartz;
	using global::Quartz.Impl;
	using global::Quartz.Impl.Matchers;

	public class GTQuartzScheduler
	{
		private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

		/// <summary>
		/// The scheduler instance.
		/// </summary>
		private static readonly GTQuartzScheduler Instance = new GTQuartzScheduler();

		/// <summary>
		/// Private constructor for singleton.
		/// </summary>
		private GTQuartzScheduler()
		{
			// Startup is not awaited here; StartJobAsync waits for it, so a job scheduled right
			// after first use finds the scheduler.
			_started = StartSchedulerAsync();
		}

		public const string SatShare = "SatShare";

		public static GTQuartzScheduler GetInstance()
		{
			return Instance;
		}

		private IScheduler _scheduler;

		/// <summary>
		/// If startup hits a SchedulerException, this task still completes normally and _scheduler
		/// stays null; StartJobAsync then logs the resulting exception instead of scheduling the
		/// job.
		/// </summary>
		private readonly Task _started;

		/// <summary>
		/// All failures, including a duplicate job key, are logged, and the job is not
		/// scheduled.
		/// </summary>
		public async Task StartJobAsync( IJobDetail job, ITrigger trigger, bool triggerJob )
		{
			try
			{
				await _started.ConfigureAwait( true );
				await _scheduler.ScheduleJob( job, trigger ).ConfigureAwait( true );
				if ( triggerJob )
				{
					await TriggerJobAsync( job.Key.Name, job.Key.Group ).ConfigureAwait( true );
				}
			}
			catch ( Exception ex )
			{
				Logger.Error( "Could not schedule job {0}. \nError: {1}", job.Key, ex );
			}
		}

		public void StopJob( JobKey jobKey )
		{
			_scheduler.DeleteJob( jobKey );
		}

		internal Task PauseJobAsync( string jobName, string jobGroup )
		{
			return _scheduler.PauseJob( new JobKey( jobName, jobGroup ) );
		}

		internal async Task TriggerJobGroupAsync()
		{
			// AnyGroup matches every group, so this fires each registered job once, one after
			// another.
			foreach ( JobKey item in await _scheduler.GetJobKeys( GroupMatcher<JobKey>.AnyGroup() ).ConfigureAwait( true ) )
			{
				await _scheduler.TriggerJob( item ).ConfigureAwait( true );
			}
		}

		internal async Task TriggerSatJobAsync( string satName )
		{
			try
			{
				// GroupContains matches any group whose name contains SatShare, not only a group
				// with exactly that name.
				IReadOnlyCollection<JobKey> satJobs = await _scheduler.GetJobKeys( GroupMatcher<JobKey>.GroupContains( SatShare ) ).ConfigureAwait( true );
				// The name comparison ignores case. When no job matches, First throws and the
				// empty catch below ends the call without triggering anything.
				JobKey satJob = satJobs.First( x => string.Equals( x.Name, satName, StringComparison.OrdinalIgnoreCase ) );
				await _scheduler.TriggerJob( satJob ).ConfigureAwait( true );
			}
			catch
			{
			}
		}

		private async Task StartSchedulerAsync()
		{
			try
			{
				// An empty property collection leaves the factory on its default settings.
				NameValueCollection props = new NameValueCollection();
				StdSchedulerFactory factory = new StdSchedulerFactory( props );
				_scheduler = await factory.GetScheduler().ConfigureAwait( true );
				await _scheduler.Start().ConfigureAwait( true );
			}
			catch ( SchedulerException ex )
			{
				await Console.Error.WriteLineAsync( ex.ToString() ).ConfigureAwait( true );
			}
		}

		private async Task TriggerJobAsync( string jobName, string jobGroup, Action callback = null )
		{
			// The callback runs only after the trigger request completes; no caller in this class
			// passes one.
			await _scheduler.TriggerJob( new JobKey( jobName, jobGroup ) ).ConfigureAwait( true );

			callback?.Invoke();
		}
	}
}
