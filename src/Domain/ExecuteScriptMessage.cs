using System.Runtime.Serialization;

namespace RENRITIA.Library.Domain
{
    /// <summary>
    /// Represent a scripting item that HAS been created by PackageManager interactive script compilation
    /// </summary>
    [DataContract]
    public class ExecuteScriptMessage
    {
        /// <summary>
        /// Id 0 is the default before the message is given an Id.
        /// </summary>
        public ExecuteScriptMessage()
        {
            Id = 0; 
        }

        /// <summary>
        /// ID of the embedded message
        /// </summary>
        [DataMember]
        public long Id { get; set; }

        
        /// <summary>
        /// Unique Name
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Source Code 
        /// </summary>
        [DataMember]
        public string Source { get; set; }

        /// <summary>
        /// HTTP input data
        /// </summary>
        [DataMember]
        public string Context { get; set; }

        /// <summary>
        /// Input arguments
        /// </summary>
        [DataMember]
        public string Arguments { get; set; }
        

        /// <summary>
        /// So we can track a message by reference Id or key
        /// </summary>
        [DataMember]
        public string UserDefinedKey { get; set; }
    }
}
