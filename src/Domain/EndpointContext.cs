namespace RENRITIA.Library.Domain
{
    /// <summary>
    ///     Represents an incoming HTTP request
    /// </summary>
    public class EndpointContext : BaseContext
    {
        /// <summary>
        /// User starts empty so unauthenticated requests never carry a null user.
        /// </summary>
        public EndpointContext()
        {
            User = "";
        }

        /// <summary>
        ///     Remote host - non-reverse lkup-ed
        /// </summary>
        public string RemoteHost { get; set; }

        /// <summary>
        ///     The incoming URL
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        ///     The HTTP body in string format
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        ///     If we authenticate - store user name
        /// </summary>
        public string User { get; set; }

        /// <summary>
        /// Typed as object, so any response shape can be stored here.
        /// </summary>
        public object Response { get; set; }
    }
}
