/*
 * Wraps one MSMQ queue as a listener. ConnectQueue finds the queue by explicit path, in the local
 * public list or in the local private list, then installs the formatter for the configured type.
 * Listen starts an asynchronous receive loop that raises ReceiveMessage for each message and then
 * waits for the next one. A receive failure raises OnConnectionError and stops the loop; the owner
 * decides whether to retry. The file also defines the exception and event-args types used here.
 */
namespace RENRITIA.Library.MessageQ
{
    using System;
    using System.Messaging;

    using BitFactory.Logging;

    using RENRITIA.Library;
    using RENRITIA.Library.Domain;
    using RENRITIA.Library.MessageQ.Interfaces;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Thrown by Purge and Listen when no queue has been opened.
    /// </summary>
    public class MsMqListeningQueueException : Exception
    {
        public MsMqListeningQueueException(string msg) : base(msg) { }

    }

    /// <summary>
    /// Carries the exception message to OnConnectionError subscribers.
    /// </summary>
    public class MsMqConnectionErrorEventArgs : EventArgs
    {
        public MsMqConnectionErrorEventArgs()
        {
        }

        public MsMqConnectionErrorEventArgs(string err)
        {
            this.ErrorMessage = err;
        }

        public string ErrorMessage
        {
            get;
            set;
        }
    }

    public class MsMqListeningQueue : IListeningQueue
    {
        private const string LogCategory = "MsMqListeningQueue";
        /// <summary>
        /// Null until ConnectQueue or Create succeeds.
        /// </summary>
        public MessageQueue ProcessQueue { get; protected set; }

        public DataSourceItemState State { get; set; }

        public MsMqListeningQueue()
        {
            State = new DataSourceItemState();
        }

        /// <summary>
        /// Counts pending messages by reading them all into an array. On failure it records the
        /// error text and leaves the last Pending value in place.
        /// </summary>
        public void GetPendingMessageCount()
        {
            try
            {
                State.Pending = ProcessQueue.GetAllMessages().Length;
            }
            catch (Exception e)
            {
                State.ErrorMessage = e.Message;
            }
        }

        /// <summary>
        /// Same selection rules as the data source's method, except that "label" and
        /// "defaultMessage" are matched case-sensitively here.
        /// </summary>
        private string DetermineScriptName(Message m, string data)
        {
            string scriptName = Properties.DefaultScriptName;
            ConfigLogger.Instance.LogDebug(LogCategory, string.Format("MessageTypeSource: {0}:TypePath:{1}", Properties.MessageTypePath, Properties.MessageTypeSource));
            switch (Properties.MessageTypeSource)
            {
                case "xml":

                    break;
                case "msmq":
                    if (Properties.MessageTypePath == "label")
                    {
                        scriptName = m.Label;
                        break;
                    }
                    if (Properties.MessageTypePath == "defaultMessage")
                    {
                        scriptName = Properties.DefaultScriptName;
                    }
                    break;

                case "json":
                    try
                    {
                        JToken jToken = JObject.Parse(data).SelectToken(Properties.MessageTypePath);
                        if (jToken != null)
                        {
                            scriptName = jToken.ToString();
                        }
                    }
                    catch (Exception e)
                    {
                        ConfigLogger.Instance.LogError(LogCategory, e);
                    }
                    break;
            }

            if (string.IsNullOrEmpty(scriptName))
            {
                scriptName = "msmq_unknown_message";
            }

            if (!string.IsNullOrEmpty(Properties.MessageNameMask))
            {
                scriptName = string.Format(Properties.MessageNameMask, scriptName);
            }

            return scriptName;
        }

        public event OnReceiveMessageHandler ReceiveMessage;
        public event OnConnectionErrorHandler OnConnectionError;


        /// <summary>
        /// Matches the end of the name, ignoring case, with a backslash in front of both sides. So
        /// "orders" matches "orders" or "x\orders" but not "myorders". It returns null after
        /// logging when nothing matches.
        /// </summary>
        public MessageQueue GetPublic(string queueName)
        {
            foreach (MessageQueue mq in MessageQueue.GetPublicQueuesByMachine("localhost"))
            {
                if (("\\" + mq.QueueName).EndsWith("\\" + queueName, StringComparison.OrdinalIgnoreCase))
                {
                    return mq;
                }
            }
            ConfigLogger.Instance.LogError(LogCategory, string.Format("{0} not found in the public queues", queueName));
            return null;
        }

        /// <summary>
        /// Same suffix match as GetPublic, over the local private queues; "orders" matches
        /// "private$\orders".
        /// </summary>
        public static MessageQueue Get(string queueName)
        {
            foreach (MessageQueue mq in MessageQueue.GetPrivateQueuesByMachine("localhost"))
            {
                if (("\\" + mq.QueueName).EndsWith("\\" + queueName, StringComparison.OrdinalIgnoreCase))
                {
                    return mq;
                }
            }
            ConfigLogger.Instance.LogError(LogCategory, string.Format("{0} not found in the private queues", queueName));
            return null;
        }


        public string Name { get; set; }

        public void Create(string queueName)
        {
            Name = queueName;
            ProcessQueue = MessageQueue.Create(queueName);
        }

        public void Purge()
        {
            if (ProcessQueue == null)
            {
                throw (new MsMqListeningQueueException("Queue not available"));
            }
            ProcessQueue.Purge();
        }

        public MsMqQueueProperties Properties { get; set; }


        /// <summary>
        /// An explicit QueuePath takes precedence, then the publicQueue flag, then the private
        /// lookup by name. Every route that finds nothing yields null, which becomes the
        /// ApplicationException below.
        /// </summary>
        public void ConnectQueue(string queueName, MsMqQueueProperties properties)
        {
            Name = queueName;
            Properties = properties;
            // This is a static MessageQueue setting, so it changes connection caching for every
            // queue in the process.
            MessageQueue.EnableConnectionCache = false;
            if (!string.IsNullOrEmpty(properties.QueuePath))
            {
                ProcessQueue = GetCustom(properties.QueuePath);
            }
            else if (properties.PublicQueue)
            {
                ProcessQueue = GetPublic(queueName);
            }
            else
            {
                ProcessQueue = Get(queueName);
            }

            if (ProcessQueue == null)
            {
                throw new ApplicationException(string.Format("Queue: {0} does not exists", queueName));
            }

            ProcessQueue.MessageReadPropertyFilter.SetDefaults();
            // ArrivedTime and SentTime are read so the data source can pass them on as script
            // arguments.
            ProcessQueue.MessageReadPropertyFilter.ArrivedTime = true;
            ProcessQueue.MessageReadPropertyFilter.SentTime = true;
            
            // None and ActiveX install no formatter here, so the queue keeps its default one.
            if (properties.Formatter == QueueFormatterType.Xml)
            {
                ProcessQueue.Formatter = new XmlMessageFormatter(new[] { typeof(string), typeof(DispatchMessage) });
            }
            else if (properties.Formatter == QueueFormatterType.Binary)
            {
                ProcessQueue.Formatter = new StringBinaryMessageFormatter();
            }
            else if (properties.Formatter == QueueFormatterType.Json)
            {
                ProcessQueue.Formatter = new JsonMessageFormatter(properties.EncodingType);
            }
            else if (properties.Formatter == QueueFormatterType.String)
            {
                ProcessQueue.Formatter = new TextMessageFormatter(properties.EncodingType);
            }
        }

        private MessageQueue GetCustom(string queuePath)
        {
            ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Using customformat = {0}", queuePath));
            try
            {
                // A construction failure is logged and turned into null, so the caller reports it
                // as a missing queue.
                return new MessageQueue(queuePath, QueueAccessMode.SendAndReceive);
            }
            catch (Exception e)
            {
                ConfigLogger.Instance.LogCritical(LogCategory, e);
                ConfigLogger.Instance.LogCritical(LogCategory, "Cannot listen on queue path: " + queuePath);
                return null;
            }
        }

        public void Listen()
        {
            if (ProcessQueue == null)
            {
                throw (new MsMqListeningQueueException("Queue not available"));
            }
            // Removing the handler before adding it keeps repeated Listen calls, such as retries,
            // from attaching it twice. BeginReceive leaves one receive pending.
            ProcessQueue.ReceiveCompleted -= _ProcessQueue_ReceiveCompleted;
            ProcessQueue.ReceiveCompleted += _ProcessQueue_ReceiveCompleted;
            ProcessQueue.BeginReceive();
        }

        /// <summary>
        /// ProcessQueue must already be set. Closing after unhooking the handler means a pending
        /// receive no longer reaches this object's handler.
        /// </summary>
        public void CancelListen()
        {
            ProcessQueue.ReceiveCompleted -= _ProcessQueue_ReceiveCompleted;
            ProcessQueue.Close();
        }

        /// <summary>
        /// The subscriber runs before the next BeginReceive, so one queue delivers its messages one
        /// at a time. Subscriber exceptions are logged and the loop continues. A failure in
        /// EndReceive or BeginReceive leaves the loop stopped and raises OnConnectionError.
        /// </summary>
        private void _ProcessQueue_ReceiveCompleted(object sender, ReceiveCompletedEventArgs e)
        {
            try
            {
                Message m = ProcessQueue.EndReceive(e.AsyncResult);
                if (ReceiveMessage != null)
                {
                    try
                    {
                        ReceiveMessage(this, m);
                    }
                    catch (Exception handlerError)
                    {
                        ConfigLogger.Instance.LogCritical(LogCategory, handlerError);
                    }
                }
                ProcessQueue.BeginReceive();
            }
            catch (Exception ex)
            {
                ConfigLogger.Instance.LogCritical(LogCategory, ex);
                OnConnectionError?.Invoke(this, new MsMqConnectionErrorEventArgs(ex.Message));
            }
        }
    }
}
