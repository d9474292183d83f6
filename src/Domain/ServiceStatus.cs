/*
 * A snapshot of service counters for active, today's, error and pending-acknowledgement messages,
 * with version text and megabytes used.
 */
namespace RENRITIA.Library.Domain 
{
    public class ServiceStatus
    {
        public long ActiveMessages{get;set;}
        public long TodayMessageCount{get;set;}
        public long TodayErrorCount{get;set;}
        public long PendingAckCount{get;set;}
        public string Version{get;set;}
        public long MBUsed{get;set;}
    }
}
