namespace RENRITIA.Library.Domain
{
    /// <summary>
    /// This is the JSON message that is persisted in the log file
    /// </summary>
    public class LogMessage
    {
        /// <summary>
        /// Serialised as the JSON line in the log.
        /// </summary>
        public string Severity { get; set; }
        public string Message { get; set; }
    }
}
