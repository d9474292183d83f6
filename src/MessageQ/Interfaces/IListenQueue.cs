/*
 * Contract for a listener around one System.Messaging MessageQueue, configured by name and
 * MsMqQueueProperties, with handlers receiving Message objects through ReceiveMessage and
 * connection errors through OnConnectionError. The delegates and the QueueFormatterType enum are
 * declared alongside it.
 */
using System;
using System.Messaging;
using RENRITIA.Library.Domain;

namespace RENRITIA.Library.MessageQ.Interfaces
{
    public interface IListeningQueue
    {

        string Name { get; set; }

        event OnConnectionErrorHandler OnConnectionError;

        event OnReceiveMessageHandler ReceiveMessage;

        MessageQueue ProcessQueue { get; }

        DataSourceItemState State { get; set; }

        MsMqQueueProperties Properties { get; set; }

        void CancelListen();

        void ConnectQueue(
            string queueName, 
            MsMqQueueProperties properties);

        void Create(string queueName);

        void GetPendingMessageCount();

        MessageQueue GetPublic(string queueName);

        void Listen();

        void Purge();
    }//end IListeningQueue
}

namespace RENRITIA.Library.MessageQ
{
    public delegate void OnReceiveMessageHandler(object sender, System.Messaging.Message m);
    public delegate void OnConnectionErrorHandler(object sender, MsMqConnectionErrorEventArgs args);

    /// <summary>
    /// The <code>QueueFormatterType</code> provides the supported formatters to be used with 
    /// MSMQ.
    /// </summary>
    public enum QueueFormatterType
    {
        /// <summary>
        /// None = 0 is also the value of an uninitialized field of this type. The explicit numbers
        /// fix each member's stored value.
        /// </summary>
        None = 0,
        String = 1,
        Xml = 2,
        Binary = 3,
        Json = 4,
        ActiveX = 5
    }//end QueueFormatterType

}
