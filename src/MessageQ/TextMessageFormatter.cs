using System;
using System.Messaging;
using System.Text;
using System.IO;


namespace RENRITIA.Library.MessageQ
{
    /// <summary>
    /// Formats messages that contain strings.
    /// </summary>
    public class TextMessageFormatter : IMessageFormatter, ICloneable
    {
        /// <summary>
        /// Gets or sets the encoding to use when serializing/deserializing messages.
        /// </summary>
        /// <value>An object that represents the current encoding scheme.</value>
        public  Encoding  Encoding { get; set; }



        /// <summary>
        /// A null encoding falls back to UTF-8.
        /// </summary>
        public TextMessageFormatter(Encoding encoding = null)
            : this(encoding, "")
	    {}


        internal TextMessageFormatter(Encoding encoding, string useDefault)
	    {
            this.Encoding = encoding;

        

		    if (this.Encoding == null)
			    this.Encoding = Encoding.UTF8;
		}


        /// <summary>
        /// Determines whether a message can be read.
        /// </summary>
        /// <returns>
        /// true if a message can be read; otherwise, false.
        /// </returns>
        /// <param name="message">
        /// The <see cref="T:System.Messaging.Message"/> that this <see cref="T:System.Messaging.MessageQueue"/> formatter tries to read.
        /// </param>
        /// <exception cref="T:System.ArgumentNullException">
        /// The message parameter is null.
        ///   </exception>
        public bool CanRead(Message message)
        {
            if (message == null)
                throw new ArgumentNullException("message");

            Stream stream = message.BodyStream;
            // An empty or unreadable body reports false, so Read returns null rather than an empty
            // string.
            return stream != null && stream.CanRead && stream.Length > 0;
        }



        /// <summary>
        /// Creates a new copy of the formatter.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.Object"/> that is a copy of the current instance.
        /// </returns>
        /// <filterpriority>0</filterpriority>
        public object Clone()
        {
            // The copy shares the same Encoding instance.
            return new TextMessageFormatter(this.Encoding);
        }

        /// <summary>
        /// Receives a message stored in the queue and deserializes its contents into a text string.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.String"/> that contains the contents of the message body.
        /// </returns>
        /// <param name="message">
        /// The <see cref="T:System.Messaging.Message"/> to deserialize. 
        ///   </param>
        /// <exception cref="T:System.ArgumentNullException">
        /// The message parameter is null.
        ///   </exception>
        public object Read(Message message)
        {
            if (message == null)
                throw new ArgumentNullException("message");

            if (!CanRead(message))
                return null;

            // Disposing the reader also closes the message's body stream.
            using (StreamReader reader = new StreamReader(message.BodyStream, this.Encoding))
            {
                return reader.ReadToEnd();
            }            
        }



        /// <summary>
        /// Serializes a text string into the body of a message.
        /// </summary>
        /// <param name="message">
        /// The <see cref="T:System.Messaging.Message"/> into which to write.
        ///   </param>
        /// <param name="obj">
        /// The object to be serialized into the body of the message.
        ///   </param>
        /// <exception cref="T:System.ArgumentNullException">
        /// The message parameter is null, or the obj parameter is null.
        ///   </exception>
        public void Write(Message message, object obj)
        {
            if (message == null)
                throw new ArgumentNullException("message");
            if (obj == null)
                throw new ArgumentNullException("obj");

            // Any non-null object is accepted and stored as its ToString() text; e.g. 42 becomes
            // "42", 2 bytes in UTF-8.
            string text = obj.ToString();
            message.BodyStream = new MemoryStream(this.Encoding.GetBytes(text));
            message.BodyType = 0;
        }
    }

}
