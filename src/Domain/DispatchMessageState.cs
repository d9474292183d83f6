using System;
using System.Web;

namespace RENRITIA.Library.Domain
{
    /// <summary>
    /// Represents a state and state value
    /// </summary>
    public class DispatchMessageState
    {
        /// <summary>
        /// One row for each value stored on an item.
        /// </summary>
        public long Id { get; set; }
        public DateTime CreateTime { get; set; }
        public string Item { get; set; }
        public string StateValue { get; set; }
    }
}
