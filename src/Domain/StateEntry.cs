using System;

namespace RENRITIA.Library.Domain
{
    /// <summary>
    /// Type that represents a single entry within a dynamic queues QueueState control value
    /// Values are considered unique for the queue in question
    /// </summary>
    public class StateEntry
    {
        /// <summary>
        /// Item and StateValue together form the entry's unique value for its queue.
        /// </summary>
        public string Item { get; set; }

        public string StateValue { get; set; }

        public DateTime CreateTime { get; set; }
    }
}
