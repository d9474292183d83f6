/*
 * Serializable data contract carrying a queue name and a CancelledBy string, both marked as data
 * members.
 */
using System;
using System.Runtime.Serialization;

namespace RENRITIA.Library.Domain
{
    [Serializable]
    [DataContract]
    public class CancelQueueMessage
    {
        [DataMember]
        public string QueueName { get; set; }

        [DataMember]
        public string CancelledBy { get; set; }
    }
}
