/*
 * Serializable data contract naming a queue plus a Reset flag; the empty constructor leaves
 * QueueName null and Reset false.
 */
using System;
using System.Runtime.Serialization;

namespace RENRITIA.Library.Domain
{
    [Serializable]
    [DataContract]
    public class ClearQueueLockMessage
    {
        public ClearQueueLockMessage()
        {
        }

        [DataMember]
        public string QueueName { get; set; }

        [DataMember]
        public bool Reset { get; set; }
    }
}
