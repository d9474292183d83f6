/*
 * Serializable data contract pairing a Status string with a list of long ids; IdList starts empty
 * rather than null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RENRITIA.Library.Domain
{
    [Serializable]
    [DataContract]
    public class ResetMessageList
    {
        public ResetMessageList()
        {
            IdList = new List<long>();
        }
        [DataMember]
        public string Status { get; set; }

        [DataMember]
        public List<long> IdList { get; set; }
    }
}
