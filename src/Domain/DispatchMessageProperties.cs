namespace RENRITIA.Library.Domain
{
    /// <summary>
    /// Event Properties
    /// </summary>
    public class DispatchMessageProperties : EventProperties
    {
        /// <summary>
        /// Target Service
        /// </summary>
        public string TargetSyncQueue { get; set; }

        /// <summary>
        /// Ignore exception on Target Service
        /// </summary>
        public bool IgnoreExceptionOnSyncQueue { get; set; }

        /// <summary>
        /// All three are nullable, so null marks a setting that was not configured.
        /// </summary>
        public long? RetryFailedMessages { get; set; }

        public long? RetryFailedInSecs { get; set; }

        public long? AutoExpireInSeconds { get; set; }
    }
}
