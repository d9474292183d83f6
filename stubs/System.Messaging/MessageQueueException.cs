// Stand-in for System.Messaging's MessageQueueException and MessageQueueErrorCode (Microsoft Message
// Queuing): the errors that the folder-backed MessageQueue of this stub reports.
using System;

namespace System.Messaging
{
    public enum MessageQueueErrorCode
    {
        IOTimeout,
        QueueNotFound,
        QueueExists
    }

    public class MessageQueueException : Exception
    {
        internal MessageQueueException(MessageQueueErrorCode code, string message) : base(message)
        {
            MessageQueueErrorCode = code;
        }

        public MessageQueueErrorCode MessageQueueErrorCode { get; private set; }
    }
}
