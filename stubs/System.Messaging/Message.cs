// Stand-in for System.Messaging's Message and MessagePriority (Microsoft Message Queuing): a message
// with its label, body and delivery properties, stored by the stub's MessageQueue as one file.
using System;
using System.IO;

namespace System.Messaging
{
    public enum MessagePriority
    {
        Lowest,
        VeryLow,
        Low,
        Normal,
        AboveNormal,
        High,
        VeryHigh,
        Highest
    }

    public class Message
    {
        object _body;
        DateTime? _sentTime;
        DateTime? _arrivedTime;

        public Message()
        {
            Label = "";
            BodyStream = new MemoryStream();
            Priority = MessagePriority.Normal;
            TimeToBeReceived = TimeSpan.MaxValue;
            TimeToReachQueue = TimeSpan.MaxValue;
        }

        /// <summary>
        /// Reads a stored message; the filter decides which properties come with it.
        /// </summary>
        internal Message(BinaryReader reader, string id, DateTime arrivedUtc, MessagePropertyFilter filter, IMessageFormatter formatter)
        {
            Id = id;
            Formatter = formatter;
            Label = reader.ReadString();
            BodyType = reader.ReadInt32();
            var sentUtc = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
            Priority = (MessagePriority)reader.ReadInt32();
            Recoverable = reader.ReadBoolean();
            ExpiresUtc = reader.ReadInt64();
            UseDeadLetterQueue = reader.ReadBoolean();
            var body = reader.ReadBytes(reader.ReadInt32());
            BodyStream = new MemoryStream(filter.Body ? body : new byte[0]);
            if (filter.SentTime)
                _sentTime = sentUtc.ToLocalTime();
            if (filter.ArrivedTime)
                _arrivedTime = arrivedUtc.ToLocalTime();
        }

        internal void WriteTo(BinaryWriter writer)
        {
            writer.Write(Label ?? "");
            writer.Write(BodyType);
            writer.Write(DateTime.UtcNow.Ticks);
            writer.Write((int)Priority);
            writer.Write(Recoverable);
            writer.Write(TimeToBeReceived == TimeSpan.MaxValue ? long.MaxValue : DateTime.UtcNow.Add(TimeToBeReceived).Ticks);
            writer.Write(UseDeadLetterQueue);
            var body = BodyBytes();
            writer.Write(body.Length);
            writer.Write(body);
        }

        internal byte[] BodyBytes()
        {
            var copy = new MemoryStream();
            BodyStream.Position = 0;
            BodyStream.CopyTo(copy);
            return copy.ToArray();
        }

        /// <summary>
        /// Ticks (UTC) after which the message is no longer received, long.MaxValue for never.
        /// </summary>
        internal long ExpiresUtc { get; private set; }

        /// <summary>
        /// The object given to send, or the stored body read once through the Formatter.
        /// </summary>
        public object Body
        {
            get
            {
                if (_body == null && Formatter != null)
                {
                    if (BodyStream.CanSeek)
                        BodyStream.Position = 0;
                    _body = Formatter.Read(this);
                }
                return _body;
            }
            set { _body = value; }
        }

        internal object BodyToSend
        {
            get { return _body; }
        }

        public Stream BodyStream { get; set; }

        public int BodyType { get; set; }

        public IMessageFormatter Formatter { get; set; }

        public string Id { get; internal set; }

        public string Label { get; set; }

        public MessagePriority Priority { get; set; }

        public bool Recoverable { get; set; }

        public TimeSpan TimeToBeReceived { get; set; }

        /// <summary>
        /// Queues here are local folders, so a sent message reaches its queue at once.
        /// </summary>
        public TimeSpan TimeToReachQueue { get; set; }

        public bool UseDeadLetterQueue { get; set; }

        public DateTime SentTime
        {
            get { return _sentTime ?? throw NotRetrieved("SentTime"); }
        }

        public DateTime ArrivedTime
        {
            get { return _arrivedTime ?? throw NotRetrieved("ArrivedTime"); }
        }

        static InvalidOperationException NotRetrieved(string property)
        {
            return new InvalidOperationException("Property " + property + " was not retrieved when receiving the message: set it in the queue's MessageReadPropertyFilter.");
        }
    }
}
