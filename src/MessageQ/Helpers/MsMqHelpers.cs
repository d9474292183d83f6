using System;
using System.IO;
using System.Messaging;
using System.Text;
using BitFactory.Logging;

namespace RENRITIA.Library.MessageQ.Helpers
{
    public static class MsMqHelpers
    {
        const string LogCategory = "MsMqHelpers";

        const int AsciiBodyType = 8;

        /// <summary>
        /// Reading Body runs the queue's formatter. A body that is not a string comes back as null.
        /// A deserialization failure falls back to the raw bytes as UTF-8.
        /// </summary>
        public static string ReadMessageBody(this Message m)
        {
            try
            {
                return m.Body as string;
            }
            catch (Exception ex)
            {
                // This works for .NET binaries that are serialized with the default serializer
                // For everything else - go to raw
                ConfigLogger.Instance.LogWarning(LogCategory, ex);
                return ReadRawData(m, Encoding.UTF8);
            }
        }

        public static string ReadRawData(this Message m, Encoding encoding)
        {
            try
            {
                // The body stream is read without any formatter conversion.
                var data = ReadAllBytes(m.BodyStream);
                // Check raw type of stream in message body - no auto conversion going on here
                if (m.BodyType == AsciiBodyType)
                {
                    // Items input by FS Manager are ascii encoded - protect the app against it
                    return new System.String(Encoding.ASCII.GetChars(data)).Replace("\0", "");
                }
                return encoding.GetString(data);
            }
            catch (Exception ex)
            {
                ConfigLogger.Instance.LogCritical(LogCategory, ex);
                throw;
            }
        }

        static byte[] ReadAllBytes(Stream instream)
        {
            // ToArray returns the whole buffer whatever the stream position is. Other streams are
            // copied from their current position.
            if (instream is MemoryStream)
                return ((MemoryStream)instream).ToArray();

            using (var memoryStream = new MemoryStream())
            {
                instream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }
    }
}
