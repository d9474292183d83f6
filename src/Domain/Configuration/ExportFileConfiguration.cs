/*
 * Groups packages and message types into one export unit, with both lists starting empty so they
 * can be filled without null checks.
 */
using System.Collections.Generic;

namespace RENRITIA.Library.Domain.Configuration
{
    public class ExportFileConfiguration
    {
        public ExportFileConfiguration()
        {
            this.Packages = new List<Package>();
            this.MessageTypes = new List<DispatchMessageType>();
        }

        public List<Package> Packages { get; set; }
        public List<DispatchMessageType> MessageTypes { get; set; }
    }
}
