using System;
using System.Messaging;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace RENRITIA.Library.MessageQ
{
    /// <summary>
    /// The binary formatter for queues that carry strings: it makes no type that a body names, so a
    /// sender cannot have an object of its choosing built.
    /// </summary>
    public class StringBinaryMessageFormatter : BinaryMessageFormatter, IMessageFormatter
    {
        public new object Read(Message message)
        {
            message.BodyStream.Position = 0;
            return new BinaryFormatter { Binder = new NoTypeBinder() }.Deserialize(message.BodyStream);
        }

        public new object Clone()
        {
            return new StringBinaryMessageFormatter();
        }

        private class NoTypeBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                throw new SerializationException("A queue message body is read as a string only, not as " + typeName);
            }
        }
    }
}
