/*
 * Extends EventProperties with a cache lifetime in seconds and an HTTP basic authentication flag
 * that defaults to off.
 */
namespace RENRITIA.Library.Domain
{
    public class EndpointProperties : EventProperties
    {
        public EndpointProperties()
        {
            HttpBasicAuthEnable = false;
        }

        public long CacheLifeInSeconds { get; set; }

        public bool HttpBasicAuthEnable { get; set; }
    }
}
