/*
 * Defines log severities and the log entry a script raises, plus the message kinds and the handler
 * delegate for script log events. ScriptLogMessageArgs builds an entry from plain strings and
 * stamps it with the current UTC time.
 */
using System;

namespace RENRITIA.Library.Domain
{
    public enum ScriptLogSeverityEnum
    {
        Debug,
        Info,
        Warning,
        Error,
        Critical,
        Fatal
    }

    public class ScriptLogMessage
    {
        public ScriptLogSeverityEnum LogLevel { get; set; }
        public string Category { get; set; }
        public DateTime Timestamp { get; set; }
        public object LogMessage { get; set; }
    }
}

namespace RENRITIA.Library
{
    public enum MessageTypeEnum
    {
        Event,
        Task,
        Endpoint,
        EventModule,
        EndpointModule,
        TaskModule
    }

    public delegate void LogMessageHandler(object sender, ScriptLogMessageArgs e);

    /// <summary>
    /// A script's log entry as it is raised by the script and kept for the Logs operation.
    /// </summary>
    public class ScriptLogMessageArgs : Domain.ScriptLogMessage
    {
        public ScriptLogMessageArgs(string category, string logLevel, object message)
        {
            Domain.ScriptLogSeverityEnum level;
            // The level name is parsed ignoring case, so "warning" gives Warning. Unknown or null
            // text gives Info, while numeric text also parses, so "3" gives Error.
            LogLevel = Enum.TryParse(logLevel, true, out level) ? level : Domain.ScriptLogSeverityEnum.Info;
            Category = category;
            Timestamp = DateTime.UtcNow;
            LogMessage = message;
        }
    }
}
