/*
 * Holds one queue's settings, built from configuration name and value pairs. The constructor sets
 * defaults, SetValue overwrites one setting per parameter name, and unknown names are ignored.
 * Listeners read these values to open the queue, choose a formatter and encoding, and pick the
 * script name for each message.
 */
namespace RENRITIA.Library.MessageQ
{
    using System;
    using System.Messaging;
    using System.Text;

    using RENRITIA.Library.Domain;

    public class MsMqQueueProperties
    {
        public MsMqQueueProperties()
        {
            Formatter = QueueFormatterType.None;
            DefaultScriptName = "MSMQ_Unknown_Message";
            MessageTypePath = "defaultMessage";
            MessageTypeSource = "msmq";
            PublicQueue = false;
            IsTransactional = false;
            State = new DataSourceItemState();
            TargetQueueName = String.Empty;
            EncodingType = Encoding.UTF8;
            MessageNameMask = String.Empty;
            UseMessageDateAsCreateDate = false;
        }

        public DataSourceItemState State { get; set; }

        public Encoding EncodingType { get; set; }

        public string QueuePath { get; set; }

        public bool IsTransactional { get; set; }

        public QueueFormatterType Formatter { get; set; }

        public bool PublicQueue { get; set; }

        public string MessageNameMask { get; set; }

        public string QueueName { get; set; }

        public bool CustomFormat { get; set; }

        public string MessageTypeSource { get; set; }

        public string MessageTypePath { get; set; }

        public string DefaultScriptName { get; set; }

        public long JournalQueuePurgeInDays { get; set; }

        public string TargetQueueName { get; set; }

        public bool UseMessageDateAsCreateDate { get; set; }

        /// <summary>
        /// Parameter names are matched case-sensitively. A parameter that appears twice ends with
        /// its last value.
        /// </summary>
        public void SetValue(string name, string value)
        {
            var format = new QueueFormatterType();
            switch (name)
            {
                case "queuePath":
                    // The path also becomes the state's name.
                    State.Name = value;
                    QueuePath = value;
                    break;
                
                case "queueName":
                    QueueName = value;
                    // A queueName starting with "FormatName:", in any case, turns CustomFormat on.
                    if (QueueName.StartsWith("FormatName:", StringComparison.OrdinalIgnoreCase))
                        {
                            CustomFormat = true;
                        }
                   break;
                
                case "formatterType":
                    // A value that isn't a QueueFormatterType name leaves the previous formatter
                    // unchanged.
                    if (!Enum.TryParse(value, out format))
                    {
                        break;
                    }
                    Formatter = format;
                    break;
                
                case "publicQueue":
                    // Any value other than "true", in any case, gives false.
                    PublicQueue = value.ToLower() == "true";
                    break;
                
                case "customFormat":
                    CustomFormat = value.ToLower() == "true";
                    break;
                
                case "messageTypePath":
                    // Expects "source:path": "json:$.type" gives source "json" and path "$.type".
                    // Anything without exactly one colon, such as "json:a:b", falls back to
                    // reading the msmq label.
                    string[] parts = value.Split(':');
                    if (parts.Length != 2)
                    {
                        MessageTypePath = "label";
                        MessageTypeSource = "msmq";
                        break;
                    }
                    MessageTypePath = parts[1];
                    MessageTypeSource = parts[0];
                    break;
                
                case "defaultMessage":
                    DefaultScriptName = value;
                    break;
                
                case "journalQueuePurgeInDays":
                    // A value that isn't a number throws here. The data source catches this per
                    // entry, so that entry is not loaded.
                    JournalQueuePurgeInDays = long.Parse(value);
                    break;
                case "targetQueueName":
                    TargetQueueName = value;
                    break;
                case "encoding":
                    SetEncoding(value);
                    break;
                case "messageNameMask":
                    MessageNameMask = value;
                    break;
                case "useMessageDateAsCreateDate":
                    // Only "true" or "false", in any case, parses; other text throws.
                    UseMessageDateAsCreateDate = bool.Parse(value);
                    break;
            }
        }

        /// <summary>
        /// Unrecognised names keep the current encoding, which is UTF8 unless set before.
        /// </summary>
        private void SetEncoding(string value)
        {
            switch (value)
            {
                case "UTF7":
                    EncodingType = Encoding.UTF7;
                    break;
                case "Unicode":
                    EncodingType = Encoding.Unicode;
                    break;
                case "ASCII":
                    EncodingType = Encoding.ASCII;
                    break;
                case "UTF8":
                    EncodingType = Encoding.UTF8;
                    break;
                case "UTF32":
                    EncodingType = Encoding.UTF32;
                    break;
                default:
                    break;
            }
        }
    }
}
