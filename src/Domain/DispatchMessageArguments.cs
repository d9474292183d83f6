namespace RENRITIA.Library.Domain
{
    /// <summary>
    /// Set of arguments for replaying failed messages
    /// </summary>
    public class DispatchMessageArguments
    {
        /// <summary>
        /// The strings start empty rather than null. MessageLabel and the retry values are still
        /// unset.
        /// </summary>
        public DispatchMessageArguments()
        {
            Env = "";
            TargetQueueName = "";
            ErrorMessage = "";
        }

        /// <summary>
        /// Retarget queue to this queue
        /// </summary>
        public string TargetQueueName { get; set; }

        /// <summary>
        /// Defaults to 0.
        /// </summary>
        public long AutoQueueTimeout { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// Which environment to register these messages?
        /// </summary>
        public string Env { get; set; }

        public string MessageLabel { get; set; }

        /// <summary>
        /// Null means no value was given for these retry settings.
        /// </summary>
        public long? RetryFailedMessages { get; set; }

        public long? RetryFailedInSecs { get; set; }
    }
}
