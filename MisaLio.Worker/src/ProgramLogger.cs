/*
 * Sets up the worker's logging in code. A size-rolling file appender on LOG_FILE_PATH, with a
 * date, level and message layout, is attached to the Program logger, which is then set to Debug.
 */
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace MisaLio.Worker
{
    public partial class Program
    {
        /// <summary>
        /// Appends the worker's lines to LOG_FILE_PATH and marks log4net's repository configured;
        /// until then log4net writes nothing, the terminal clients' logs included.
        /// </summary>
        static void EnableLogger()
        {
            PatternLayout layout = new PatternLayout();
            layout.ConversionPattern = "%date %-5level %message%newline";
            // log4net applies layout and appender settings only in ActivateOptions, so it must run
            // after the properties are set.
            layout.ActivateOptions();

            RollingFileAppender appender = new RollingFileAppender();
            appender.AppendToFile = true;
            appender.File = LOG_FILE_PATH;
            appender.Layout = layout;
            // The file rolls at 10 MB and five old files are kept, so the logs hold at most about
            // 60 MB.
            appender.MaxSizeRollBackups = 5;
            appender.MaximumFileSize = "10MB";
            appender.RollingStyle = RollingFileAppender.RollingMode.Size;
            appender.StaticLogFileName = true;
            appender.ActivateOptions();

            Logger = LogManager.GetLogger(typeof(Program));
            ((Logger)Logger.Logger).AddAppender(appender);
            ((Logger)Logger.Logger).Level = Level.Debug;
            LogManager.GetRepository(typeof(Program).Assembly).Configured = true;
        }
    }
}
