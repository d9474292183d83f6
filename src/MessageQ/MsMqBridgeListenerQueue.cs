/*
 * Forwards messages from one MSMQ queue into another queue through the script engine's queue
 * library. ConnectQueue opens the source queue and sets its formatter. Listen connects again using
 * Properties and starts Proc on a new thread. Proc peeks at each message and passes it to
 * RedirectMessage, which reads the body as text and enqueues it under the target queue name. Only
 * after that does Proc remove the message by id, so a forwarding failure leaves it on the source
 * queue to be retried. ThreadRunning is the stop signal shared by Proc and CancelListen, and State
 * keeps the processed and error counts.
 */
using System;
using System.Messaging;
using System.Threading;
using BitFactory.Logging;
using RENRITIA.Library.Domain;
using RENRITIA.Library.MessageQ.Interfaces;
using RENRITIA.Library.MessageQ.Helpers;
using RENRITIA.Library.Scripting;

namespace RENRITIA.Library.MessageQ
{
    /// <summary>
    /// Can only be used inside ScripEngineServer which has a IQueueLibrary reference
    /// Cannot be shared across AppDomains
    /// </summary>
    public class MsMqBridgeListenerQueue : IListeningQueue
    {
        private const string LogCategory = "MsMqBridgeListenerQueue";
        public MsMqBridgeListenerQueue()
        {
            // State is created here so that Proc and GetPendingMessageCount can update its
            // counters without a null check.
            State = new DataSourceItemState();
        }

        /// <summary>
        /// True while ScriptEngine.QueueLibrary is unset. Proc idles in one-second steps until it
        /// is set, because RedirectMessage enqueues through it.
        /// </summary>
        private bool WaitingOnScriptEngine()
        {
            return ScriptEngine.QueueLibrary == null;
        }

        public event OnConnectionErrorHandler OnConnectionError;
        public event OnReceiveMessageHandler ReceiveMessage;
        public MessageQueue ProcessQueue { get; protected set; }
        public string Name { get; set; }      

        public void Create(string queueName)
        {
            Name = queueName;
            ProcessQueue = MessageQueue.Create(queueName);

        }
        public MsMqQueueProperties Properties { get; set; }


        /// <summary>
        /// Lists the public queues on the local machine and returns the first one whose name ends
        /// with the requested name, ignoring case, or null if none does. A backslash is put before
        /// both names so that only whole path segments match: "\myorders" does not end with
        /// "\orders", but "\Orders" matches "orders".
        /// </summary>
        public MessageQueue GetPublic(string queueName)
        {
            MessageQueue found = null;
            MessageQueue[] queues = MessageQueue.GetPublicQueuesByMachine("localhost");
            foreach (MessageQueue q in queues)
            {
                if (("\\" + q.QueueName).EndsWith("\\" + queueName, StringComparison.OrdinalIgnoreCase))
                {
                    found = q;
                    break;
                }
            }
            return found;
        }

 
        /// <summary>
        /// Opens the queue directly by its path or format name, without checking that the queue
        /// exists, so this branch never yields null.
        /// </summary>
        MessageQueue GetCustom(string queueName)
        {
            return new MessageQueue(queueName, QueueAccessMode.SendAndReceive);

        }

        /// <summary>
        /// Works like GetPublic but over private queues. A private queue named "private$\orders"
        /// becomes "\private$\orders", which ends with "\orders", so a bare name is enough to find
        /// it.
        /// </summary>
        public static MessageQueue Get(string queueName)
        {
            MessageQueue found = null;
            MessageQueue[] queues = MessageQueue.GetPrivateQueuesByMachine("localhost");
            foreach (MessageQueue q in queues)
            {
                if (("\\" + q.QueueName).EndsWith("\\" + queueName, StringComparison.OrdinalIgnoreCase))
                {
                    found = q;
                    break;
                }
            }
            return found;
        }





        /// <summary>
        /// QueuePath takes precedence over PublicQueue, and a private-queue lookup is the fallback.
        /// Only the two lookups can return null, and a null result throws ApplicationException.
        /// </summary>
        public void ConnectQueue(string queueName, MsMqQueueProperties properties)
        {            
            Name = queueName;
            Properties = properties;
            // EnableConnectionCache is a static setting, so this turns off connection caching for
            // every MessageQueue in the process, not only this one.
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

            // If Formatter matches none of these branches, the queue keeps its default formatter.
            if (properties.Formatter == QueueFormatterType.Xml)
            {
                // these are message content types you can pass when connecting via OMT
                ProcessQueue.Formatter = new XmlMessageFormatter(new Type[] { typeof(string), typeof(DispatchMessage) });                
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
            else if (properties.Formatter == QueueFormatterType.ActiveX)
            {
                ProcessQueue.Formatter = new ActiveXMessageFormatter();
            }

            
        }       
        public Thread PollingThread { get; set; }

        public EventWaitHandle ThreadRunning { get; set; }

        public Thread RunningThread { get; set; }
        public DataSourceItemState State { get; set; }

        /// <summary>
        /// Throws if a thread is already recorded. Proc clears RunningThread when its loop ends,
        /// which allows Listen to be called again. Properties must be set beforehand, because the
        /// queue name is taken from it.
        /// </summary>
        public void Listen()
        {
            if (RunningThread != null)
            {
                throw new ApplicationException("Thread already running");
            }
            ConnectQueue(Properties.QueueName, Properties);
            RunningThread = new Thread(Proc);
            RunningThread.Start();
        }
        /// <summary>
        /// Signals the stop event and waits for Proc to finish. ThreadRunning is created inside
        /// Proc, so calling this before Proc has run throws, and the exception is only logged at
        /// debug level.
        /// </summary>
        public void CancelListen()
        {
            try
            {
                ThreadRunning.Set();
                RunningThread.Join();
            }
            catch (Exception err)
            {
                ConfigLogger.Instance.LogDebug(LogCategory, "CancelListen failed: " + err.Message + " " + err.StackTrace);
            }
        }

        /// <summary>
        /// Binary and ActiveX messages are decoded through the formatted body. All other formats
        /// are read as raw bytes using the configured encoding. The text is then enqueued under
        /// TargetQueueName with the original label. Any exception propagates to Proc, which keeps
        /// the message on the source queue.
        /// </summary>
        public void RedirectMessage(Message m)
        {
            string d = string.Empty;           
            // these are all strings coming off the queue
            if (Properties.Formatter == QueueFormatterType.Binary || Properties.Formatter == QueueFormatterType.ActiveX)
            {
                 d = MsMqHelpers.ReadMessageBody(m);
            }
            else
            {
                d = MsMqHelpers.ReadRawData(m, Properties.EncodingType);
            }
            ConfigLogger.Instance.LogDebug(LogCategory, "RedirectMessage -> " + Properties.TargetQueueName);

            ScriptEngine.QueueLibrary.Enqueue(Properties.TargetQueueName, d, m.Label);

            return;
          
        }
        /// <summary>
        /// Thrown by Proc when it starts without a connected queue.
        /// </summary>
        public class MsMqBridgeListenerQueueException : Exception
        {
            public MsMqBridgeListenerQueueException(string msg) : base(msg) { }
        }
        public void Proc()
        {
            // A new manual-reset event is created on every run. Its name comes from a new GUID, so
            // each run gets its own event.
            ThreadRunning = new EventWaitHandle(false, EventResetMode.ManualReset, Guid.NewGuid().ToString());

            if (ProcessQueue == null)
            {
                throw new MsMqBridgeListenerQueueException("Queue not available");
            }
            // The one-millisecond wait serves both as a short pause between iterations and as the
            // stop check. Once the event is set, it stays signalled and the loop exits.
            while (!ThreadRunning.WaitOne(1))
            {
                try
                {
                    if (WaitingOnScriptEngine())
                    {
                        ThreadRunning.WaitOne(1000);
                        continue;
                    }

                    // Peek waits up to five seconds. If no message arrives, it throws an IOTimeout
                    // MessageQueueException, which the handler below ignores, so the stop signal
                    // is checked again at least that often.
                    Message msg = ProcessQueue.Peek(new TimeSpan(0, 0, 5));
                    if (msg != null)
                    {
                        try
                        {                               
                            // The message is forwarded first and removed second, so it leaves the
                            // source queue only after a successful enqueue. If ReceiveById itself
                            // fails, the next peek returns the same message and it is forwarded
                            // again.
                            RedirectMessage(msg);
                            ProcessQueue.ReceiveById(msg.Id);
                            this.State.Processed++;
                        }
                        catch (Exception err)
                        {
                            // The message stays on the queue. After the error is recorded, the
                            // loop waits up to five seconds, or less if a stop is signalled, and
                            // then retries it.
                            ConfigLogger.Instance.LogCritical(LogCategory, err);
                            // pause for 5s then continue
                            this.State.ErrorMessage = err.Message;
                            State.Error++;
                            ThreadRunning.WaitOne(5000);
                            continue;
                        }
                    }
                }
                catch (MessageQueueException msmq_err)
                {
                    // Timeouts are normal idle periods and are ignored. Any other queue error is
                    // reported through OnConnectionError and sets the stop event, which ends the
                    // loop.
                    if (msmq_err.MessageQueueErrorCode != MessageQueueErrorCode.IOTimeout)
                    {
                        ConfigLogger.Instance.LogCritical(LogCategory, msmq_err);
                        OnConnectionError?.Invoke(this, new MsMqConnectionErrorEventArgs(msmq_err.Message));
                        ThreadRunning.Set();
                    }
                }
                catch (Exception err)
                {
                    // Other failures, such as an error while checking the script engine, pause the
                    // loop for up to ten seconds before it tries again.
                    ConfigLogger.Instance.LogCritical(LogCategory, err);
                    ThreadRunning.WaitOne(new TimeSpan(0, 0, 10));                    
                }
            }
            // Clearing RunningThread here lets Listen start a new thread after a stop or a
            // connection error.
            this.RunningThread = null;
            ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Listener is shutting down: {0}", ProcessQueue.FormatName));
        }
        /// <summary>
        /// Counts pending messages by reading every message into an array, which can be costly on
        /// large queues. The result goes into State.Pending, and any failure goes into
        /// State.ErrorMessage instead.
        /// </summary>
        public void GetPendingMessageCount()
        {
            try
            {
                State.Pending = ProcessQueue.GetAllMessages().Length;
            }
            catch (Exception err)
            {
                State.ErrorMessage = err.Message;
            }
        }

        /// <summary>
        /// Throws MsMqListeningQueueException, not the nested exception type, when no queue has
        /// been connected.
        /// </summary>
        public void Purge()
        {
            if (ProcessQueue == null)
            {
                throw new MsMqListeningQueueException("Queue not available");
            }
            ProcessQueue.Purge();
        }
    }//eoc
}
