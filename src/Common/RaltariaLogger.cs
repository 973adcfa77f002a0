/*
 * Sets up a log4net file logger once per process and offers info and error writes to it. The
 * static constructor runs before the first Info or Error call and configures the assembly's
 * repository with a single file appender, so callers need no setup of their own.
 */
using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace MedicalManage.Common.Log4Net
{
    /// <summary>
    /// Writes the business log through log4net to logs/MedicalManage.log under the base directory.
    /// </summary>
    public static class RaltariaLogger
    {
        private static readonly ILog log;

        static RaltariaLogger()
        {
            var repository = LogManager.GetRepository(typeof(RaltariaLogger).Assembly);
            var appender = new FileAppender
            {
                File = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "MedicalManage.log"),
                Layout = new PatternLayout("%date [%thread] %-5level %message%newline"),
                LockingModel = new FileAppender.MinimalLock()
            };
            appender.ActivateOptions();
            BasicConfigurator.Configure(repository, appender);
            log = LogManager.GetLogger(typeof(RaltariaLogger));
        }

        public static void Info(string message)
        {
            log.Info(message);
        }

        public static void Error(string message)
        {
            log.Error(message);
        }
    }
}
