/*
 * Holds one stored script text for a message type, with its version number, creation time and an
 * integer active flag.
 */
using System;

namespace RENRITIA.Library.Domain
{
    public class DispatchMessageScript
    {
        public long Id { get; set; }
        public long DispatchMessageTypeId { get; set; }
        public string Script { get; set; }
        public DateTime CreateTime { get; set; }
        public long Version { get; set; }

        public int IsActive { get; set; }
    }
}
