/*
 * Connects configured MSMQ queues to the scripting host and forwards each received message to the
 * host as a script call. Initialize stores the host and loads the queue config. Listening entries
 * each become a listener, and other entries are kept as property sets used only for journal
 * purging. Initialization also starts a watcher thread, Start begins listening, and Stop ends the
 * thread before closing the listeners. Listeners that fail to start or report a connection error
 * move to a retry dictionary. The watcher retries that dictionary every 30 seconds and purges
 * journal queues on a longer cycle.
 */
namespace RENRITIA.Library.MessageQ
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Messaging;
    using System.Threading;
    using System.Web;
    using System.Xml;

    using BitFactory.Logging;

    using RENRITIA.Library;
    using RENRITIA.Library.Collections.Threaded;
    using RENRITIA.Library.Domain;
    using RENRITIA.Library.Domain.Interfaces;
    using RENRITIA.Library.MessageQ.Helpers;
    using RENRITIA.Library.MessageQ.Interfaces;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// MSMQ Data Source Adapter
    /// </summary>
    public class MsMqDataSource : IScriptingDataSource
    {
        #region Constants and Fields
        private const string LogCategory = "MsMqDataSource";
        /// <summary>
        /// Purge interval for journal queues in minutes. The watcher turns it into 1800 seconds and
        /// counts down 30 per pass. So after the first purge, 60 more passes run before the next
        /// one, about 30.5 minutes apart.
        /// </summary>
        private const long NumberOfMinutesBetweenJournalChecks = 30;
        private IScriptingManagerHost _host;
        /// <summary>
        /// Writer entries are keyed by the config alias. They are never opened here; only their
        /// path, formatter and purge days are used.
        /// </summary>
        private readonly TDictionary<string, MsMqQueueProperties> _QWriters = new TDictionary<string, MsMqQueueProperties>();
        /// <summary>
        /// Listeners keyed by their queueName parameter. The same object can also sit in
        /// _QBadListeners while it is waiting for a retry.
        /// </summary>
        private readonly TDictionary<string, IListeningQueue> _QListeners = new TDictionary<string, IListeningQueue>();
        /// <summary>
        /// Listeners waiting for a reconnect. The watcher retries each one and removes it only
        /// after ConnectQueue and Listen both succeed.
        /// </summary>
        private readonly TDictionary<string, IListeningQueue> _QBadListeners = new TDictionary<string, IListeningQueue>();
        private NotificationService _notificationService;
        /// <summary>
        /// The receive handler takes the write lock, so only one message at a time is sent to the
        /// host, across all listeners.
        /// </summary>
        private readonly ReaderWriterLockSlim _QueueLock = new ReaderWriterLockSlim();

        #endregion

        #region Public Properties
        internal Thread WorkingThread
        {
            get;
            set;
        }

        /// <summary>
        /// Manual-reset event that ends the watch loop. It is created on the watcher thread itself,
        /// and Stop sets it.
        /// </summary>
        internal EventWaitHandle threadRunning;

        public DataSourceState State { get; set; }
        #endregion

        #region Public Methods

        public void Initialize(IScriptingManagerHost host)
        {
            // _host and _notificationService must be set before the config is loaded, because its
            // error path sends email and SMS through the host.
            _host = host;
            _notificationService = new NotificationService(host, LogCategory);
            State = new DataSourceState { Name = "RENRITIA.Library.MessageQ.MsMqDataSource" };
            InitializeFromAppConfig();
        }

        /// <summary>
        /// Each configured entry is handled in its own try block. A bad parameter or a queue that
        /// fails to connect is logged and reported by email and SMS, and the remaining entries are
        /// still loaded.
        /// </summary>
        public void InitializeFromAppConfig()
        {
            ConfigLogger.Instance.LogDebug(LogCategory, "Initializing RENRITIA.Library.MessageQ.MsMqDataSource data source");

            string name = string.Empty;
            var listenerCount = 0L;
            ScriptingQueueConnectionsSection scriptingQueues = ScriptingQueueConnections.Config;
            foreach (ScriptingQueueConnectionsSection.QueuesElementCollection.QueueElement listenQ in scriptingQueues.Queues)
            {
                try
                {
                    var currentQ = new MsMqQueueProperties();
                    foreach (ScriptingQueueConnectionsSection.QueuesElementCollection.QueueElement.ParametersElementCollection.ParameterElement p in listenQ.Parameters)
                    {
                        currentQ.SetValue(p.Name, p.Value);
                    }

                    // The ServerClass prefix picks the role: a data-source or bridge listener;
                    // anything else becomes a writer.
                    if (listenQ.ServerClass.StartsWith("RENRITIA.Library.MessageQ.MsMqDataSource") || listenQ.ServerClass.StartsWith("RENRITIA.Library.MessageQ.MsMqBridgeListenerQueue"))
                    {
                        // The counter goes up before the path check, so an entry skipped for a
                        // missing queuePath still counts as a listener.
                        listenerCount++;
                        if (string.IsNullOrEmpty(currentQ.QueuePath))
                        {
                            ConfigLogger.Instance.LogWarning(LogCategory, string.Format("No queuePath found for alias={0} queueName={1}", listenQ.Name, name));
                            continue;
                        }
                        ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Starting queue alias={0} queueName={1} queuePath={2}", listenQ.Name, name, currentQ.QueuePath));

                        IListeningQueue miq;
                        if (listenQ.ServerClass.StartsWith("RENRITIA.Library.MessageQ.MsMqDataSource"))
                        {
                            miq = new MsMqListeningQueue();
                        }
                        else
                        {
                            miq = new MsMqBridgeListenerQueue();
                        }
                        // Listeners are keyed by queueName, not by the config alias. A second
                        // entry with the same queueName replaces the first in the dictionary.
                        name = currentQ.QueueName;
                        miq.ConnectQueue(name, currentQ);
                        _QListeners[name] = miq;
                        // Removing each handler before adding it keeps the same handler from being
                        // attached twice to one listener object.
                        _QListeners[name].ReceiveMessage -= _QListener_ReceiveMessage;
                        _QListeners[name].ReceiveMessage += _QListener_ReceiveMessage;
                        _QListeners[name].OnConnectionError -= MsMqDataSource_OnConnectionError;
                        _QListeners[name].OnConnectionError += MsMqDataSource_OnConnectionError;
                        _QListeners[name].State.Name = name;
                        _QListeners[name].State.Description = currentQ.QueuePath;
                        // "Connected" means the queue object was opened; receiving only begins
                        // when Start calls Listen.
                        _QListeners[name].State.Status = "Connected";
                    }
                    else
                    {
                        _QWriters[listenQ.Name] = currentQ;
                    }

                }
                catch (Exception e)
                {
                    ConfigLogger.Instance.LogCritical(LogCategory, e);
                    var failureEvent = new FailureEvent();
                    failureEvent.Name = "MsMqError-InitializationFromAppConfig";
                    failureEvent.Subject = "Initialization Error: " + e.Message;
                    failureEvent.Message = "Failed to initialize configuration: " + e.Message + Environment.NewLine + e.StackTrace;
                    _host.SendEmail(failureEvent);
                    _host.SendSMS(failureEvent);
                }
            }
            if (listenerCount == 0)
            {
                ConfigLogger.Instance.LogWarning(LogCategory, "WARNING No MSMQ Listener queues were defined in the Queue Configuration");
            }

            // The watcher starts during initialization, before Start, so journal purging and
            // bad-listener retries run even before listening begins.
            WorkingThread = new Thread(WatchThreadProc);
            WorkingThread.Start();
        }

        public void WatchThreadProc()
        {
            threadRunning = SyncEventFactory2.OpenOrCreate(Guid.NewGuid().ToString(), false, EventResetMode.ManualReset);
            long secondsUntilJournalCheck = 0;

            // WaitOne returns false after each 30-second timeout, which runs one pass. It returns
            // true once Stop sets the event, which ends the loop.
            while (!threadRunning.WaitOne(new TimeSpan(0, 0, 30)))
            {
                CheckForBadListeners();

                // The countdown starts at zero, so the first pass, about 30 seconds after start,
                // purges right away.
                if (secondsUntilJournalCheck <= 0)
                {

                    CheckJournalQueueProcessing();
                    secondsUntilJournalCheck = NumberOfMinutesBetweenJournalChecks * 60;
                }
                else
                {
                    secondsUntilJournalCheck -= 30;
                }
            }
        }

        /// <summary>
        /// The journal subqueue is addressed by appending ";JOURNAL" to the queue path. Only
        /// entries whose journalQueuePurgeInDays is above zero are purged.
        /// </summary>
        private void CheckJournalQueueProcessing()
        {
            foreach (KeyValuePair<string, IListeningQueue> queuePair in _QListeners)
            {
                if (queuePair.Value.Properties.JournalQueuePurgeInDays > 0)
                {
                    PurgeJournalQueue(queuePair.Value.Properties.QueuePath + ";JOURNAL", queuePair.Value.Properties.Formatter, queuePair.Value.Properties.JournalQueuePurgeInDays);
                }
            }
            foreach (var queuePair in _QWriters)
            {
                if (queuePair.Value.JournalQueuePurgeInDays > 0)
                {
                    PurgeJournalQueue(queuePair.Value.QueuePath + ";JOURNAL", queuePair.Value.Formatter, queuePair.Value.JournalQueuePurgeInDays);
                }
            }
        }

        /// <summary>
        /// Walks every message in the journal queue and removes each one older than the given
        /// number of days by receiving it by Id. For example, with 7 days, a message that arrived
        /// 10 days ago has ArrivedTime+7 three days in the past, so it is removed. Any failure is
        /// logged and raised as a notification, not rethrown.
        /// </summary>
        public void PurgeJournalQueue(string queueFormatName, QueueFormatterType formatterType, long journalQueuePurgeInDays)
        {
            try
            {
                var queue = new MessageQueue(queueFormatName);
                queue.MessageReadPropertyFilter.SetDefaults();
                // Bodies are skipped while enumerating; only ArrivedTime is needed for the age
                // test, and SentTime is read as well.
                queue.MessageReadPropertyFilter.Body = false;
                queue.MessageReadPropertyFilter.ArrivedTime = true;
                queue.MessageReadPropertyFilter.SentTime = true;
                // Some message formatters require type information
                if (formatterType == QueueFormatterType.Xml)
                {
                    queue.Formatter = new System.Messaging.XmlMessageFormatter(new[] { typeof(string), typeof(DispatchMessage) });
                }
                else if (formatterType == QueueFormatterType.Binary)
                {
                    queue.Formatter = new System.Messaging.BinaryMessageFormatter();
                }
                else if (formatterType == QueueFormatterType.Json)
                {
                    queue.Formatter = new JsonMessageFormatter(null);
                }
                else if (formatterType == QueueFormatterType.String)
                {
                    queue.Formatter = new TextMessageFormatter(null);
                }
                else if (formatterType == QueueFormatterType.ActiveX)
                {
                    queue.Formatter = new ActiveXMessageFormatter();
                }
                int messagesPurged = 0;
                int totalMessages = 0;
                using (MessageEnumerator en = queue.GetMessageEnumerator2())
                {
                    while (en.MoveNext())
                    {
                        totalMessages++;
                        var message = en.Current;
                        if (message.ArrivedTime.AddDays(journalQueuePurgeInDays) < DateTime.Now)
                        {
                            queue.ReceiveById(message.Id);
                            messagesPurged++;
                        }
                    }
                }
                ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Purged {0} of {1} message from queue: {2}", messagesPurged, totalMessages, queueFormatName));

            }
            catch (Exception e)
            {
                ConfigLogger.Instance.LogError(e);
                _notificationService.InvokeNotification("$MSMQ_JOURNAL_PURGE_FAILED", "Journal Purge Failed: " + queueFormatName + "\r\nMessage: " + e.Message + " " + e.StackTrace);
            }

        }

        /// <summary>
        /// Retries each bad listener by reconnecting with its stored name and properties, then
        /// calling Listen. On failure it keeps the error text in the listener's state for GetState.
        /// </summary>
        private void CheckForBadListeners()
        {
            if (_QBadListeners.Count == 0)
            {
                return;
            }

            var workingList = new List<string>();

            // The loop iterates a snapshot, and successful names are removed only after the loop.
            // This keeps the dictionary out of the iteration while retries are running.
            foreach (IListeningQueue bq in _QBadListeners.Values.ToArray())
            {
                try
                {
                    bq.ConnectQueue(bq.Name, bq.Properties);
                    bq.Listen();
                    _QBadListeners[bq.Name].State.Status = "Connected";
                    workingList.Add(bq.Name);
                    ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Listening on queue: {0}", bq.Name));
                }
                catch (Exception e)
                {
                    ConfigLogger.Instance.LogError(LogCategory, e);
                    _QBadListeners[bq.Name].State.Status = "Error";
                    _QBadListeners[bq.Name].State.ErrorMessage = e.Message;
                }
            }

            foreach (string name in workingList)
            {
                _QBadListeners.Remove(name);
            }
        }

        /// <summary>
        /// Chooses how to retire a failed listener by its concrete type. A plain listening queue is
        /// closed first; a bridge queue goes straight onto the retry list.
        /// </summary>
        private void MsMqDataSource_OnConnectionError(object sender, EventArgs e)
        {
            var listeningQueue = sender as MsMqListeningQueue;
            if (listeningQueue != null)
            {
                CancelListeningQueue(listeningQueue);
                return;
            }

            var bridgeQueue = sender as MsMqBridgeListenerQueue;
            if (bridgeQueue != null)
            {
                CancelBridgeQueue(bridgeQueue);
            }
        }

        private void CancelBridgeQueue(MsMqBridgeListenerQueue bq)
        {
            AddToBadListeners(bq);
        }

        private void CancelListeningQueue(MsMqListeningQueue mq)
        {
            // Errors from CancelListen are swallowed so the queue still reaches the retry list.
            try
            {
                mq.CancelListen();
            }
            catch
            {
            }

            AddToBadListeners(mq);
        }

        private void AddToBadListeners(IListeningQueue mq)
        {
            // Keyed by Name, so a listener that fails again replaces its own entry instead of
            // adding a second one.
            _QBadListeners[mq.Name] = mq;
            _QBadListeners[mq.Name].State.Status = "Error";
            _QBadListeners[mq.Name].State.ErrorMessage = "Connection Error";
        }

        /// <summary>
        /// Reads the body, chooses the script, builds the arguments and sends all three to the
        /// host, tagged "MSMQ:" plus the listener name. If any step throws, the message goes
        /// instead to the default script. In that case the error text is the data and a serialized
        /// ErrorResult is the arguments, so every received message produces exactly one host call.
        /// </summary>
        private void _QListener_ReceiveMessage(object sender, Message m)
        {
            _QueueLock.EnterWriteLock();
            try
            {
                var data = "";
                var error = "";
                var listener = (MsMqListeningQueue)sender;
                try
                {
                    listener.State.LastProcessed = DateTime.UtcNow;
                    // Binary and ActiveX bodies are read through the formatter. All other formats
                    // are read as raw bytes in the configured encoding.
                    if (listener.Properties.Formatter == QueueFormatterType.Binary || listener.Properties.Formatter == QueueFormatterType.ActiveX)
                    {
                        data = MsMqHelpers.ReadMessageBody(m);
                    }
                    else
                    {
                        data = MsMqHelpers.ReadRawData(m, listener.Properties.EncodingType);
                    }
                    string scriptName = DetermineScriptName(listener.Properties, m, data);
                    // For example, mask "Run{0}?mode=fast" and label "Order" give
                    // "RunOrder?mode=fast". The mode value goes into the arguments, and the name
                    // is cut to "RunOrder".
                    string[] scriptMaskSplit = scriptName.Split('?');
                    string arguments = FindScriptArguments(listener.Properties, scriptName, m);
                    // FindScriptArguments always returns JSON text, at least "{}", so this test
                    // always passes and the name is cut at its first '?'.
                    if (arguments.Length > 0)
                    {
                        scriptName = scriptMaskSplit[0];
                    }

                    ConfigLogger.Instance.LogDebug(LogCategory, string.Format("SendInternal Label:{0} Id:{1}", m.Label, m.Id));
                    _host.SendMessage(string.Format("MSMQ:{0}", listener.Name), scriptName, data, arguments);

                    listener.State.Processed++;
                    // Returning here skips the error dispatch below, which runs only when the
                    // catch block was entered.
                    return;
                }

                catch (Exception e)
                {
                    listener.State.Error++;
                    ConfigLogger.Instance.LogCritical(LogCategory, e);
                    error = e.Message;
                    _notificationService.InvokeNotification("$MSMQ_PARSE_FAILURE_" + listener.Name, "Message Parse Failed: " + e.Message + " " + e.StackTrace);
                    data = "Error-Message: " + e.Message;
                }

                var errors = new ErrorResult<string>(error);
                _host.SendMessage(string.Format("MSMQ:{0}", listener.Name), listener.Properties.DefaultScriptName, data, JsonConvert.SerializeObject(errors));
                listener.State.Processed++;
            }
            finally
            {
                _QueueLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Builds a JSON object of arguments. MessageLabel goes in when the label is not empty,
        /// with SentTime and ArrivedTime added when UseMessageDateAsCreateDate is on. Then each
        /// pair from the query string after '?' is added, for example "A?x=1&amp;y=2" adds x="1"
        /// and y="2". A name with more than one '?' gets no query pairs. A query key that is
        /// already present makes JObject.Add throw, which sends the message down the caller's error
        /// path.
        /// </summary>
        private string FindScriptArguments(MsMqQueueProperties mqp, string scriptName, Message m)
        {
            var jsonArguments = new JObject();
            if (!string.IsNullOrEmpty(m.Label))
            {
                jsonArguments.Add("MessageLabel", m.Label);
                if (mqp.UseMessageDateAsCreateDate)
                {
                    jsonArguments.Add("SentTime", m.SentTime);
                    jsonArguments.Add("ArrivedTime", m.ArrivedTime);
                }
            }
            string[] parts = scriptName.Split('?');
            if (parts.Length != 2)
            {
                return jsonArguments.ToString();
            }
            var qscollection = HttpUtility.ParseQueryString(parts[1]);
            if (qscollection.Count == 0)
            {
                return jsonArguments.ToString();
            }

            string[] keys = qscollection.AllKeys;
            foreach (var k in keys)
            {
                jsonArguments.Add(k, qscollection[k]);
            }
            return jsonArguments.ToString();
        }

        /// <summary>
        /// MessageTypeSource chooses where the name comes from. "xml" and unknown sources keep
        /// DefaultScriptName, "msmq" with path "label" (in any case) uses the message label, and
        /// "json" reads MessageTypePath as a JSON path over the body. An empty result becomes
        /// "msmq_unknown_message". A non-empty MessageNameMask is then applied with string.Format,
        /// so the mask "Q1_{0}" turns the name "Ship" into "Q1_Ship".
        /// </summary>
        private string DetermineScriptName(MsMqQueueProperties properties, Message m, string data)
        {
            string scriptName = properties.DefaultScriptName;
            ConfigLogger.Instance.LogDebug(LogCategory, string.Format("MessageTypeSource: {0}:TypePath:{1}", properties.MessageTypePath, properties.MessageTypeSource));
            switch (properties.MessageTypeSource)
            {
                case "xml":

                    break;
                case "msmq":
                    if (properties.MessageTypePath.ToLower() == "label")
                    {
                        scriptName = m.Label;
                        break;
                    }
                    if (properties.MessageTypePath.ToLower() == "defaultmessage")
                    {
                        scriptName = properties.DefaultScriptName;
                    }
                    break;

                case "json":
                    try
                    {
                        // A body that is not valid JSON, or a path that doesn't resolve, is logged
                        // and the default name is kept.
                        JToken jToken = JObject.Parse(data).SelectToken(properties.MessageTypePath);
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

            if (!string.IsNullOrEmpty(properties.MessageNameMask))
            {
                scriptName = string.Format(properties.MessageNameMask, scriptName);
            }

            return scriptName;
        }

        /// <summary>
        /// A listener that fails to start raises a notification and is put on the retry list, where
        /// the watcher picks it up within about 30 seconds.
        /// </summary>
        public void Start()
        {
            ConfigLogger.Instance.LogDebug(LogCategory, "Starting Microsoft Message Queue 2.0 Data Adapter");
            foreach (IListeningQueue mq in _QListeners.Values)
            {
                try
                {
                    mq.Listen();
                }
                catch (Exception e)
                {
                    ConfigLogger.Instance.LogCritical(LogCategory, e);
                    _notificationService.InvokeNotification("$MSMQ_LISTEN_FAILED_" + mq.Name, "Could not listen on queue: " + mq.Name + "\r\nMessage: " + e.Message + " " + e.StackTrace);
                    _QBadListeners[mq.Name] = mq;
                }
            }
        }

        public void Stop()
        {
            ConfigLogger.Instance.LogDebug(LogCategory, "Stopping Microsoft Message Queue 2.0 Data Adapter");
            // The watcher is signalled and joined before any listener is cancelled, so a retry
            // cannot reopen a queue during shutdown.
            threadRunning.Set();
            WorkingThread.Join();

            foreach (IListeningQueue mq in _QListeners.Values)
            {
                mq.CancelListen();
            }
        }

        /// <summary>
        /// GetState method is intended to provide an efficient method of maintaining state dictionary
        /// </summary>
        /// <returns></returns>
        public DataSourceState GetState()
        {
            // Rebuilds Sources on each call. Every listener's pending count is refreshed, then bad
            // listeners are added only when their state object is not already listed, because a
            // listener can be in both dictionaries.
            State.Sources.Clear();

            foreach (KeyValuePair<string, IListeningQueue> kp in _QListeners)
            {
                kp.Value.GetPendingMessageCount();
                State.Sources.Add(kp.Value.State);
            }

            foreach (KeyValuePair<string, IListeningQueue> kp in _QBadListeners)
            {
                if (!State.Sources.Contains(kp.Value.State))
                    State.Sources.Add(kp.Value.State);
            }

            return State;
        }

        #endregion
    }
}
