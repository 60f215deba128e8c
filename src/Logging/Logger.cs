using log4net;
using System;

namespace PELDERIX.PrintAgent3.Logging
{
    /// <summary>
    /// Writes the agent's log through log4net. AgentUId is kept in log4net's global context, so the
    /// layout can name the agent on every line (%property{AgentUId}).
    /// </summary>
    public static class Logger
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Logger));

        public static string AgentUId
        {
            get { return (string)GlobalContext.Properties["AgentUId"]; }
            set { GlobalContext.Properties["AgentUId"] = value; }
        }

        public static void Information(string message)
        {
            log.Info(message);
        }

        public static void Information(string format, params object[] args)
        {
            log.InfoFormat(format, args);
        }

        public static void Error(string message, Exception exception)
        {
            log.Error(message, exception);
        }

        public static void Error(Exception exception, string message)
        {
            log.Error(message, exception);
        }

        public static void Error(Exception exception)
        {
            log.Error(exception.Message, exception);
        }
    }
}
