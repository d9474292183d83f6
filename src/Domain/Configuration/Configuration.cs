/*
 * Root configuration object holding the server definitions, whose list starts empty rather than
 * null.
 */
using System.Collections.Generic;

namespace RENRITIA.Library.Domain.Configuration
{
    public class Configuration
    {
        public Configuration()
        {
            this.Servers = new List<ServerDefinition>();
        }

        public List<ServerDefinition> Servers { get; set; }
    }
}
