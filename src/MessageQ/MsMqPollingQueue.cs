/*
 * Watches an MSMQ queue on a background thread and hands each message to the ReceiveMessage
 * subscribers before removing it. ConnectQueue selects a public, directly addressed or private
 * queue and can set an XML or string-binary formatter. Listen starts Proc, which requires both a
 * connected queue and at least one handler. The message is removed even when a handler throws, so
 * handler failures are logged but not retried. ThreadRunning is the stop signal shared by Proc and
 * CancelListen.
 */
using System;
using System.Messaging;
using System.Threading;
using BitFactory.Logging;
using RENRITIA.Library.Domain;
using RENRITIA.Library.MessageQ.Interfaces;

namespace RENRITIA.Library.MessageQ
{
    public class MsMqPollingQueue
    {
        private const string LogCategory = "MsMqPollingQueue";
        public string Name { get; set; }

        private MessageQueue _ProcessQueue;
        public MessageQueue ProcessQueue { get { return _ProcessQueue; } }

        public void Create(string queueName)
        {
            Name = queueName;
            _ProcessQueue = MessageQueue.Create(queueName);

        }
        public MsMqQueueProperties Properties { get; set; }


        /// <summary>
        /// Returns the first local public queue whose name ends with the given name, ignoring case,
        /// or null. The leading backslashes restrict matches to whole path segments.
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

        private MessageQueue GetCustom(string queueName)
        {
            return new MessageQueue(queueName, QueueAccessMode.SendAndReceive);

        }
        /// <summary>
        /// Does the same over local private queues, so "orders" finds "private$\orders".
        /// </summary>
        public static MessageQueue Get(string queueName)
        {
            MessageQueue found = null;
            MessageQueue[] queues = MessageQueue.GetPrivateQueuesByMachine("localhost");
            foreach (MessageQueue q in queues)
            {
                if (("\\" + q.QueueName).EndsWith("\\" + queueName,StringComparison.OrdinalIgnoreCase))
                {
                    found = q;
                    break;
                }
            }
            return found;
        }




        /// <summary>
        /// PublicQueue is checked before CustomFormat. With CustomFormat, queueName itself is used
        /// as the path, and only the two lookups can return null, which throws.
        /// </summary>
        public void ConnectQueue(string queueName, MsMqQueueProperties properties)
        {
            Name = queueName;
            Properties = properties;
            MessageQueue.EnableConnectionCache = false;
            if (properties.PublicQueue)
            {
                _ProcessQueue = GetPublic(queueName);
            }
            else if (properties.CustomFormat)
            {
                _ProcessQueue = GetCustom(queueName);
            }
            else
            {
                _ProcessQueue = Get(queueName);
            }            
            if (_ProcessQueue == null)
            {
                throw new ApplicationException(string.Format("Queue: {0} does not exists", queueName));
            }

            // Only Xml and Binary set a formatter here. Other formatter types leave the queue's
            // default formatter in place.
            if (properties.Formatter == QueueFormatterType.Xml)
            {
                _ProcessQueue.Formatter = new XmlMessageFormatter(new Type[] { typeof(string), typeof(DispatchMessage) });
            }
            if (properties.Formatter == QueueFormatterType.Binary)
            {
                _ProcessQueue.Formatter = new StringBinaryMessageFormatter();
            }
        }

        public Thread PollingThread { get; set; }

        public EventWaitHandle ThreadRunning { get; set; }


        public Thread RunningThread { get; set; }

        /// <summary>
        /// Each call starts a new thread and replaces RunningThread. ConnectQueue must have been
        /// called first, because Proc throws without a queue.
        /// </summary>
        public void Listen()
        {            
            RunningThread = new Thread(Proc);
            RunningThread.Start();
        }
        /// <summary>
        /// ThreadRunning is created inside Proc, so this relies on Proc having started. Join blocks
        /// until the loop sees the signal and exits.
        /// </summary>
        public void CancelListen()
        {
            ThreadRunning.Set();
            RunningThread.Join();
        }
        public event OnReceiveMessageHandler ReceiveMessage;
        public event EventHandler OnConnectionError;

        public class MsMqPollingQueueException : Exception
        {
            public MsMqPollingQueueException (string msg) : base(msg) { }
        }
        public void Proc()
        {
            // A new manual-reset event with a unique GUID name is created on each run and then
            // serves as the stop signal.
            ThreadRunning = new EventWaitHandle(false, EventResetMode.ManualReset, Guid.NewGuid().ToString());

            
            if (_ProcessQueue == null)
            {
                throw new MsMqPollingQueueException("Queue not available");
            }
            // A handler is required because every message is removed after dispatch. Without a
            // subscriber, messages would be consumed and lost.
            if (ReceiveMessage == null)
            {
                throw new MsMqPollingQueueException("ReceiveMessage event has no listener");
            }

            
            // The ten-millisecond wait is both the pause between iterations and the stop check.
            while (!ThreadRunning.WaitOne(10))
            {
                try
                {
                    // Peek is called only after reading every message confirms the queue is not
                    // empty, so an empty queue is polled every ten milliseconds.
                    if (_ProcessQueue.GetAllMessages().Length > 0)
                    {                       
                        Message msg = _ProcessQueue.Peek(new TimeSpan(0,0,10));
                        if (msg != null)
                        {
                            
                            try
                            {
                                // Handler exceptions are logged and otherwise ignored, so the
                                // message is still removed below.
                                ReceiveMessage(this, msg);
                            }
                            catch (Exception handlerError)
                            {
                                ConfigLogger.Instance.LogCritical(LogCategory, handlerError);
                            }
                            _ProcessQueue.ReceiveById(msg.Id);
                        }
                    }
                }
                catch (MessageQueueException msmq_err)
                {
                    // Timeouts are ignored. Any other queue error raises OnConnectionError and
                    // sets the stop event, which ends the loop.
                    if (msmq_err.MessageQueueErrorCode != MessageQueueErrorCode.IOTimeout)
                    {
                        ConfigLogger.Instance.LogCritical(LogCategory, msmq_err);
                        OnConnectionError?.Invoke(this, new EventArgs());
                        ThreadRunning.Set();
                    }
                }
                catch (Exception err)
                {
                    // Other failures pause the loop for up to ten seconds, or less if a stop is
                    // signalled, before polling resumes.
                    ConfigLogger.Instance.LogCritical(LogCategory, err);
                    ThreadRunning.WaitOne(new TimeSpan(0, 0, 10));
                }
                
            }
            ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Listener is shutting down: {0}", _ProcessQueue.FormatName));
        }
    }
}
