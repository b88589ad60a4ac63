/*
 * Sets up NLog in code: levels Info to Fatal go to a coloured console and to an asynchronous,
 * retrying file target, and EnableDebugForAllRules can later widen every rule to include Debug.
 * CurrentDomain_UnhandledException appends the exception chain directly to the same file with a
 * StreamWriter rather than through NLog.
 */
using System.Globalization;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;
using LogLevel=NLog.LogLevel;

namespace Shared.Logging
{
    public class GTLogConfiguration
    {
        private readonly string _logFile;

        public GTLogConfiguration(string logFileName)
        {
            _logFile = logFileName;
        }

        public void ConfigureLogging()
        {
            LoggingConfiguration config = new LoggingConfiguration();

            AsyncTargetWrapper logger = CreateAsyncLogger(_logFile, "Program");

            // Both rules use "*", so every logger name writes to both targets.
            config.AddRule(LogLevel.Info, LogLevel.Fatal, new ColoredConsoleTarget("logconsole"), "*");
            config.AddRule(LogLevel.Info, LogLevel.Fatal, logger, "*");

            LogManager.Configuration = config;
        }

        public void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            using (StreamWriter sw = new StreamWriter(_logFile, true))
            {
                sw.WriteLine("-----------------------------------------------------------------------------");
                sw.WriteLine("Date : " + DateTime.Now.ToString(CultureInfo.InvariantCulture));
                sw.WriteLine();

                // Walks from the outer exception inward; if ExceptionObject is not an Exception,
                // only the header is written.
                while (ex != null)
                {
                    sw.WriteLine(ex.GetType().FullName);
                    sw.WriteLine("Message : " + ex.Message);
                    sw.WriteLine("StackTrace : " + ex.StackTrace);

                    ex = ex.InnerException;
                }
            }
        }

        public void EnableDebugForAllRules()
        {
            // Expects ConfigureLogging to have set a configuration first.
            foreach (LoggingRule rule in LogManager.Configuration.LoggingRules)
            {
                // Adds only the Debug level; Trace stays disabled.
                rule.EnableLoggingForLevel(LogLevel.Debug);
            }
            // Without this call, loggers already created would keep their old level settings.
            LogManager.ReconfigExistingLoggers();
        }

        private static AsyncTargetWrapper CreateAsyncLogger(string file, string name)
        {
            // Timestamps are written in UTC; on startup the old file is archived and deleted, and
            // at most two archives are kept.
            FileTarget target = new FileTarget(name + "FileLogger")
            {
                FileName = file,
                ArchiveFileName = file,
                Layout = new SimpleLayout("${date:universalTime=true:format=yyyy-MM-dd HH\\:mm\\:ss.fff} ${level} ${message}"),
                ArchiveOldFileOnStartup = true,
                ArchiveSuffixFormat = ".{0:0}",
                MaxArchiveFiles = 2,
                BufferSize = 65536,
                DeleteOldFileOnStartup = true,
                AutoFlush = true,
            };
            // Retries a failed write 5 times, waiting 100 ms between attempts.
            RetryingTargetWrapper retryWrapper = new RetryingTargetWrapper(name + "Retry", target, 5, 100);
            // The async wrapper queues messages and writes them in the background, so logging
            // calls do not wait for file access.
            return new AsyncTargetWrapper(name + "AsyncWrapper", retryWrapper);
    }
}
}
