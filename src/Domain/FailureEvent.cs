namespace RENRITIA.Library.Domain {

    /// <summary>
    /// represents an email that should be sent 
    /// when a message experiences internal failure
    /// </summary>
    public class FailureEvent
    {
        /// <summary>
        /// Event Name
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// Subject that should lead the email
        /// </summary>
        public string Subject { get; set; }

        /// <summary>
        /// Contents of the email
        /// </summary>
        public string Message { get; set; }
    }
}
