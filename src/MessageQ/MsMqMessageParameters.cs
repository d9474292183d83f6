/*
 * Optional per-message settings that MsMqClient reads from JSON. Times are in seconds, and an
 * unset Recoverable means true.
 */
using System.Messaging;

namespace RENRITIA.Library.MessageQ
{
    public class MsMqMessageParameters
    {        
        public bool? Recoverable { get; set; }
        public int? TimeToReachQueue { get; set; }
        public int? TimeToBeReceived { get; set; }
        public MessagePriority? Priority { get; set; }
    }
}
