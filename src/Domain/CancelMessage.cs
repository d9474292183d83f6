/*
 * Serializable data contract carrying a long Id and a CancelledBy string.
 */
using System;
using System.Runtime.Serialization;

namespace RENRITIA.Library.Domain
{
    [Serializable]
    [DataContract]
    public class CancelMessage
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string CancelledBy { get; set; }
    }
}
