/*
 * Sends messages to MSMQ queues that are registered by name from the scripting queue
 * configuration. Initialize turns each configured queue whose client class starts with this type's
 * name into an MsMqQueueProperties entry in a static dictionary, so every instance shares the
 * registrations. Each Enqueue overload looks up the name, throws KeyNotFoundException if it is
 * missing, and passes the content and per-message parameters to SendMessage. SendMessage builds a
 * Message with the queue's formatter and sends it, inside a single-message transaction when the
 * queue is transactional. Per-message options come from an optional JSON string.
 */
using System;
using System.Collections.Generic;
using System.Messaging;
using System.Threading;
using BitFactory.Logging;
using RENRITIA.Library.Domain;
using RENRITIA.Library.Domain.Interfaces;
using RENRITIA.Library.Collections.Threaded;
using Newtonsoft.Json;
namespace RENRITIA.Library.MessageQ
{
    /// <summary>
    /// Scripter interface for sending data to MSMQ
    /// </summary>
    public class MsMqClient : IQueueLibrary
    {


        /// <summary>
        /// The host passed to Initialize.
        /// </summary>
        IScriptingManagerHost _host;
     
        private const string LogCategory = "MsMqClient";
     

        /// <summary>
        /// Static, so the registrations are shared by all instances. A later Initialize overwrites
        /// entries that have the same name.
        /// </summary>
        private static TDictionary<string, MsMqQueueProperties> _QueueNames = new TDictionary<string, MsMqQueueProperties>();
        /// <summary>
        /// Static write lock held for the whole send, so sends from any instance happen one at a
        /// time.
        /// </summary>
        private static readonly ReaderWriterLockSlim _QueueLock = new ReaderWriterLockSlim();
     
     
        /// <summary>
        /// A new MessageQueue is opened on q.QueuePath for every send. The formatter is chosen per
        /// message from the queue's settings, and an unmatched formatter type leaves the Message
        /// default in place.
        /// </summary>
        private void SendMessage(string label, object content, MsMqQueueProperties q, MsMqMessageParameters p)
        {
            _QueueLock.EnterWriteLock();
            try
            {
                MessageQueue msg_queue = new MessageQueue(q.QueuePath);
                Message msmqMessage = new Message();

                if (q.Formatter == QueueFormatterType.Xml)
                {

                    msmqMessage.Formatter = new XmlMessageFormatter(new Type[] { typeof(string), typeof(DispatchMessage) });
                }
                else if (q.Formatter == QueueFormatterType.Binary)
                {
                    msmqMessage.Formatter = new BinaryMessageFormatter();
                }
                else if (q.Formatter == QueueFormatterType.Json)
                {
                    msmqMessage.Formatter = new JsonMessageFormatter(q.EncodingType);

                }
                else if (q.Formatter == QueueFormatterType.String)
                {
                    msmqMessage.Formatter = new TextMessageFormatter(q.EncodingType);

                }
                else if (q.Formatter == QueueFormatterType.ActiveX)
                {
                    msmqMessage.Formatter = new ActiveXMessageFormatter();
                }                   


                // Messages that expire or cannot be delivered are moved to the dead-letter queue
                // instead of being dropped.
                msmqMessage.UseDeadLetterQueue = true;
                msmqMessage.Label = label;
                msmqMessage.Body = content;

                // Unless the caller says otherwise, messages are recoverable, so they are stored
                // on disk rather than only in memory.
                if (p.Recoverable.HasValue)
                    msmqMessage.Recoverable = p.Recoverable.Value;
                else
                    msmqMessage.Recoverable = true;

                // Parameter times are whole seconds. For example, TimeToBeReceived 60 becomes a
                // TimeSpan of 60 seconds.
                if (p.TimeToBeReceived.HasValue)
                {
                    msmqMessage.TimeToBeReceived = new TimeSpan(0, 0, 0, p.TimeToBeReceived.Value);
                }
                if (p.TimeToReachQueue.HasValue)
                {
                    msmqMessage.TimeToReachQueue = new TimeSpan(0, 0, 0, p.TimeToReachQueue.Value);
                }
                if (p.Priority.HasValue)
                {
                    msmqMessage.Priority = p.Priority.Value;
                }
                
                // Each transactional send is its own transaction, begun and committed around this
                // one message.
                if (q.IsTransactional)
                {
                    using (MessageQueueTransaction qt = new MessageQueueTransaction())
                    {
                        qt.Begin();
                        msg_queue.Send(msmqMessage, qt);
                        qt.Commit();
                    }
                }
                else
                {
                    msg_queue.Send(msmqMessage);
                }

                ConfigLogger.Instance.LogDebug(LogCategory, string.Format("Sent: {0} {1} {2}", q.QueueName, label, q.IsTransactional ? "Transactional" : "Non-Transactional"));
            }
            finally
            {
                _QueueLock.ExitWriteLock();
            }

        }

        /// <summary>
        /// An empty parameter string makes GetMsMqParameters return default settings.
        /// </summary>
        public void Enqueue(string qname, string data, string messageLabel)
        {
            Enqueue(qname, data, messageLabel, "");
        }
     
        /// <summary>
        /// additionalParameters is parsed as JSON into MsMqMessageParameters before the send.
        /// </summary>
        public void Enqueue(string qname, string data, string messageLabel, string additionalParameters)
        {
            if (_QueueNames.ContainsKey(qname))
            {

                SendMessage(messageLabel, data, _QueueNames[qname], GetMsMqParameters(additionalParameters));
            }
            else
            {
                throw new KeyNotFoundException("Cannot find queue named: " + qname);
            }
        }
        /// <summary>
        /// Will deserialize a json string into the message parameters
        /// </summary>
        /// <param name="additionalParameters"></param>
        /// <returns></returns>
        protected static MsMqMessageParameters GetMsMqParameters(string additionalParameters)
        {
            // Null or empty input gives default settings. For example,
            // {"Recoverable":false,"TimeToBeReceived":60} gives a non-recoverable message that
            // expires 60 seconds after it is sent. Malformed JSON is logged, and the defaults are
            // used instead of failing the send.
            if (string.IsNullOrEmpty(additionalParameters))
            {
                return new MsMqMessageParameters();
            }
            try
            {
                return JsonConvert.DeserializeObject<MsMqMessageParameters>(additionalParameters);
            }
            catch (Exception err)
            {
                ConfigLogger.Instance.LogError(LogCategory, "Additional parameters not read, sending with the defaults: " + err.Message);
                return new MsMqMessageParameters();
            }
        }
        /// <summary>
        /// Reads every configured queue, keeps those meant for this client, and registers them
        /// under the name of their configuration element.
        /// </summary>
        public void Initialize(IScriptingManagerHost host)        
        {
            _host = host;
            
            foreach (ScriptingQueueConnectionsSection.QueuesElementCollection.QueueElement q in ScriptingQueueConnections.Config.Queues)
            {
                // Matching uses a prefix, so any client class name that begins with this type's
                // full name is accepted.
                if (q.ClientClass.StartsWith("RENRITIA.Library.MessageQ.MsMqClient"))
                {
                    MsMqQueueProperties p = new MsMqQueueProperties();
                    // Parameter names are compared case-sensitively, and unknown names are
                    // skipped. Enum.Parse and bool.Parse throw on values they cannot read, which
                    // stops Initialize.
                    foreach (ScriptingQueueConnectionsSection.QueuesElementCollection.QueueElement.ParametersElementCollection.ParameterElement pelm in q.Parameters)
                    {
                        if (pelm.Name == "queuePath")
                        {
                            p.QueuePath = pelm.Value;
                        }
                        else if (pelm.Name == "queueName")
                        {
                            p.QueueName = pelm.Value;
                        }
                        else if (pelm.Name == "formatterType")
                        {
                            p.Formatter = (QueueFormatterType)Enum.Parse(typeof(QueueFormatterType), pelm.Value);
                        }
                        else if (pelm.Name == "isTransactional")
                        {
                            p.IsTransactional = bool.Parse(pelm.Value);
                        }
                        else if (pelm.Name == "messageTypePath")
                        {                            
                            // The value must have the form source:path. "json:type" gives source
                            // "json" and path "type". Anything without exactly one colon, such as
                            // "a:b:c", falls back to source "msmq" and path "label".
                            string[] opts = pelm.Value.Split(':');
                            if (opts.Length != 2)
                            {
                                p.MessageTypePath = "label";
                                p.MessageTypeSource = "msmq";
                            }
                            else
                            {
                                p.MessageTypeSource = opts[0];
                                p.MessageTypePath = opts[1];
                            }
                            
                        }
                        else if (pelm.Name == "defaultMessage")
                        {
                            p.DefaultScriptName = pelm.Value;
                        }
                    }
                    ConfigLogger.Instance.LogInfo("Adding client queue: " + q.Name + " - " + p.QueuePath);
                    // The indexer assignment means a duplicate queue name replaces the earlier
                    // entry instead of throwing.
                    _QueueNames[q.Name] = p;
                }
            }

        }

        public void Trace(bool enable, string targetFolder)
        {
            
        }

     

        #region Generic version for C#
        /// <summary>
        /// Sends a typed object with default message settings. The body is serialized by whichever
        /// formatter the queue is configured with.
        /// </summary>
        public void Enqueue<T>(string qname, T data, string messageLabel)
        {
            if (_QueueNames.ContainsKey(qname))
            {
                SendMessage(messageLabel, data, _QueueNames[qname], new MsMqMessageParameters());
            }
            else
            {
                throw new KeyNotFoundException("Cannot find queue named: " + qname);
            }
        }
        #endregion
        // This is used by C# only, to do a re-route
        public void Enqueue<T>(string qname, T data, string messageLabel, string userDefinedValue)
        {
            // userDefinedValue is treated as the same JSON parameter string as in the string
            // overload.
            if (_QueueNames.ContainsKey(qname))
            {
                SendMessage(messageLabel, data, _QueueNames[qname], GetMsMqParameters(userDefinedValue));
            }
            else
            {
                throw new KeyNotFoundException("Cannot find queue named: " + qname);
            }
        }
    }//eoc
}
