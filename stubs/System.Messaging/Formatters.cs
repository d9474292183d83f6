// Stand-in for System.Messaging's IMessageFormatter, XmlMessageFormatter, BinaryMessageFormatter and
// ActiveXMessageFormatter (Microsoft Message Queuing): they turn a message body into bytes and back.
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace System.Messaging
{
    public interface IMessageFormatter : ICloneable
    {
        bool CanRead(Message message);

        object Read(Message message);

        void Write(Message message, object obj);
    }

    /// <summary>
    /// XML serialization; reads a body as the first of its target types that it fits.
    /// </summary>
    public class XmlMessageFormatter : IMessageFormatter
    {
        readonly Type[] _targetTypes;

        public XmlMessageFormatter(Type[] targetTypes)
        {
            _targetTypes = targetTypes;
        }

        public bool CanRead(Message message)
        {
            return FindType(message) != null;
        }

        public object Read(Message message)
        {
            var type = FindType(message);
            if (type == null)
                throw new InvalidOperationException("Cannot deserialize the message: its XML fits none of the formatter's target types.");
            message.BodyStream.Position = 0;
            return new XmlSerializer(type).Deserialize(message.BodyStream);
        }

        public void Write(Message message, object obj)
        {
            var stream = new MemoryStream();
            new XmlSerializer(obj.GetType()).Serialize(stream, obj);
            message.BodyStream = stream;
            message.BodyType = 0;
        }

        Type FindType(Message message)
        {
            foreach (var type in _targetTypes)
            {
                message.BodyStream.Position = 0;
                using (var reader = XmlReader.Create(message.BodyStream, new XmlReaderSettings { CloseInput = false }))
                {
                    try
                    {
                        if (new XmlSerializer(type).CanDeserialize(reader))
                            return type;
                    }
                    catch (XmlException)
                    {
                        return null;
                    }
                }
            }
            return null;
        }

        public object Clone()
        {
            return new XmlMessageFormatter(_targetTypes);
        }
    }

    /// <summary>
    /// .NET binary serialization of any serializable object.
    /// </summary>
    public class BinaryMessageFormatter : IMessageFormatter
    {
        const int BinaryBodyType = 768;

        public bool CanRead(Message message)
        {
            return message.BodyType == BinaryBodyType && message.BodyStream.Length > 0;
        }

        public object Read(Message message)
        {
            message.BodyStream.Position = 0;
            return new BinaryFormatter().Deserialize(message.BodyStream);
        }

        public void Write(Message message, object obj)
        {
            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, obj);
            message.BodyStream = stream;
            message.BodyType = BinaryBodyType;
        }

        public object Clone()
        {
            return new BinaryMessageFormatter();
        }
    }

    /// <summary>
    /// The COM (ActiveX) clients' format: a string travels as a BSTR, UTF-16 with body type VT_BSTR.
    /// </summary>
    public class ActiveXMessageFormatter : IMessageFormatter
    {
        const int VtBstr = 8;

        /// <summary>
        /// Here only VT_BSTR bodies count as readable, whereas the real formatter also reads the
        /// other variant types it writes.
        /// </summary>
        public bool CanRead(Message message)
        {
            return message.BodyType == VtBstr;
        }

        public object Read(Message message)
        {
            if (!CanRead(message))
                throw new InvalidOperationException("Cannot deserialize the message: body type " + message.BodyType + " is not a string.");
            return Encoding.Unicode.GetString(message.BodyBytes());
        }

        /// <summary>
        /// Only strings are accepted in this stub; the real ActiveXMessageFormatter also writes
        /// numeric primitives, bool, char, DateTime and byte arrays, each under its own body type.
        /// </summary>
        public void Write(Message message, object obj)
        {
            var text = obj as string;
            if (text == null)
                throw new InvalidOperationException("The ActiveX formatter sends strings only, not " + obj.GetType());
            message.BodyStream = new MemoryStream(Encoding.Unicode.GetBytes(text));
            message.BodyType = VtBstr;
        }

        public object Clone()
        {
            return new ActiveXMessageFormatter();
        }
    }
}
