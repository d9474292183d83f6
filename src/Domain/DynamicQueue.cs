/*
 * Pairs a queue name with a DispatchMessage and a queue count.
 */
namespace RENRITIA.Library.Domain
{
    public class DynamicQueue
    {
        public string Name { get; set; }

        public DispatchMessage Message { get; set; }

        public long QueueCount { get; set; }
    }
}
