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
}
