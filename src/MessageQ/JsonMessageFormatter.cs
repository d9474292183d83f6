using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using RENRITIA.Library.Domain;
using System;
using System.IO;
using System.Messaging;
using System.Text;

namespace RENRITIA.Library.MessageQ
{

    /// <summary>
    /// This implementation closely matches the .NET provided folmatter
    /// but its written to support an abstract serializer
    /// </summary>
    public class JsonMessageFormatter : IMessageFormatter, ICloneable
    {
        /// <summary>
        /// One settings instance is shared by every formatter built without its own settings.
        /// Objects handling writes a "$type" on each object so Read can rebuild the
        /// DispatchMessage.
        /// </summary>
        private static readonly JsonSerializerSettings DefaultSerializerSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Objects,
            SerializationBinder = new MessageTypeBinder()
        };

        private readonly JsonSerializerSettings _serializerSettings;

        /// <summary>
        /// Encoding to serialize messages
        /// </summary>
        public Encoding Encoding { get; set; }

        /// <summary>
        /// the base constructor
        /// </summary>
        /// <param name="encoding"></param>
        public JsonMessageFormatter(Encoding encoding = null)
            : this(encoding, null)
        { }


        /// <summary>
        /// constructor that takes specific serializer settings for the json library
        /// </summary>
        /// <param name="encoding">Encoding to use when serillaizing</param>
        /// <param name="serializerSettings">JSon serializer settings</param>
        internal JsonMessageFormatter(Encoding encoding, JsonSerializerSettings serializerSettings = null)
        {
            // Without an encoding UTF-8 is used. Writer and reader must use the same encoding for
            // the bytes to decode.
            Encoding = encoding ?? Encoding.UTF8;

            _serializerSettings = serializerSettings ?? DefaultSerializerSettings;
        }
        /// <summary>
        /// Built-in peek processor
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public bool CanRead(Message message)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            Stream stream = message.BodyStream;
            // Reading Length needs a seekable stream. An empty body makes Read return null instead
            // of throwing.
            return ((stream != null) && stream.CanRead && (stream.Length > 0));
        }

        /// <summary>
        /// Clones the current instance.
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // The clone shares the same settings object and Encoding instance as this formatter.
            return new JsonMessageFormatter(Encoding, _serializerSettings);
        }

        /// <summary>
        /// Reads the message and serializes a DispatchMessage object for processing
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public object Read(Message message)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            if (!CanRead(message))
            {
                return null;
            }


            // Disposing the reader also closes message.BodyStream, so a message body can be read
            // only once.
            using (StreamReader streamReader = new StreamReader(message.BodyStream, Encoding))
            {
                // A body without any "$type" comes back as a JObject rather than a
                // DispatchMessage.
                return JsonConvert.DeserializeObject(streamReader.ReadToEnd(), _serializerSettings);
            }
        }

        /// <summary>
        /// Writes a message object to the message queue.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="obj"></param>
        public void Write(Message message, object obj)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            string serializedObj = JsonConvert.SerializeObject(obj, Formatting.None, _serializerSettings);
            message.BodyStream = new MemoryStream(Encoding.GetBytes(serializedObj));
            message.BodyType = 0; //string encoded json
        }

        /// <summary>
        /// Names every type when writing; reads only the message type the queues carry (as the XML
        /// formatter does), so a sender cannot have a type of its choosing built.
        /// </summary>
        private class MessageTypeBinder : DefaultSerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Only the full type name is compared and the assembly name is ignored. Every
                // "$type" in the body, nested ones included, must name DispatchMessage, otherwise
                // the read throws JsonSerializationException.
                if (typeName != typeof(DispatchMessage).FullName)
                {
                    throw new JsonSerializationException("A queue message body is not read as " + typeName);
                }
                return typeof(DispatchMessage);
            }
        }
    }
}
