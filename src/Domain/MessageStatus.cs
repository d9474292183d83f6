/*
 * Pairs a message status value with its message count.
 */
namespace RENRITIA.Library.Domain
{
    public class MessageStatus
    {
        public long MessageCount { get; set; }
        public string Status { get; set; }
    }
}
