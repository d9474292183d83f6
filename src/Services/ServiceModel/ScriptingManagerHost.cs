using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel.Web;
using System.Threading;
using BitFactory.Logging;
using RENRITIA.Library.Collections.Threaded;
using RENRITIA.Library.DataAccess.Adapter;
using RENRITIA.Library.Domain;
using RENRITIA.Library.Domain.Interfaces;
using RENRITIA.Library.MessageQ;
using RENRITIA.Library.MessageQ.Interfaces;
using RENRITIA.Library.Scripting;
using RENRITIA.Library.WCFExtensions;
using Newtonsoft.Json;

namespace RENRITIA.Library.Services.ServiceModel
{
    /// <summary>
    /// The dispatch manager: compiles the running scripts, runs new messages through their event
    /// scripts, runs the tasks on their intervals, starts the data sources and serves the
    /// management API.
    /// </summary>
    public class ScriptingManagerHost : IScriptingManagerHost
    {
        const string LogCategory = "ScriptingManagerHost";
        const int MaxLogEntries = 1000;
        static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

        /// <summary>
        /// A dynamic queue: the message holding it and the messages waiting behind it.
        /// </summary>
        class HeldQueue
        {
            public DispatchMessage Head;
            public DateTime HeldSince;
            public readonly List<DispatchMessage> Waiting = new List<DispatchMessage>();
        }

        private readonly ManualResetEvent _Stop = new ManualResetEvent(false);
        private readonly AutoResetEvent _Wake = new AutoResetEvent(false);
        private readonly IEmailService _Mail = new ScriptingEmailLibrary();
        private readonly TDictionary<string, Thread> _Tasks = new TDictionary<string, Thread>();
        // messages the loop has taken and not finished, so a later read does not take them again
        private readonly TDictionary<long, DispatchMessage> _Taken = new TDictionary<long, DispatchMessage>();
        private readonly Dictionary<string, HeldQueue> _Queues = new Dictionary<string, HeldQueue>();
        private Thread _Loop;
        private WebServiceHost _ServiceHost;
        private bool _Ready;

        public ScriptingManagerHost()
        {
            Context = new DispatchMessageContext();
            Scripts = new TDictionary<string, DispatchMessageType>();
            DataSources = new List<IScriptingDataSource>();
        }

        public DispatchMessageContext Context { get; private set; }

        /// <summary>
        /// The running scripts by name, each with its statistic.
        /// </summary>
        public TDictionary<string, DispatchMessageType> Scripts { get; private set; }

        public List<IScriptingDataSource> DataSources { get; private set; }

        public string BaseAddress { get; private set; }

        #region Start and stop

        /// <summary>
        /// Starts the engine, the scripts, the data sources, the tasks, the message loop and the
        /// management API on the base address (the ServiceBaseAddress appSetting when not given).
        /// </summary>
        public void Start(string baseAddress = null)
        {
            ScriptEngine.InitializeFromAppConfig();
            ScriptEngine.QueueLibrary.Initialize(this);
            ScriptEngine.LogMessageEvent += ScriptEngine_LogMessageEvent;
            DispatchMessageAdapter.Recover(true);
            LoadScripts();
            StartDataSources();
            foreach (var task in Scripts.Values.Where(a => a.MessageType == MessageTypeEnum.Task.ToString()))
                StartTask(task.Name);
            _Loop = new Thread(MessageLoop) { IsBackground = true, Name = "MessageLoop" };
            _Loop.Start();

            BaseAddress = baseAddress ?? ConfigurationManager.AppSettings["ServiceBaseAddress"];
            if (!string.IsNullOrEmpty(BaseAddress))
            {
                _ServiceHost = new WebServiceHost(new DispatchManagementService(this), new Uri(BaseAddress));
                var binding = new System.ServiceModel.WebHttpBinding { MaxReceivedMessageSize = int.MaxValue };
                _ServiceHost.AddServiceEndpoint(typeof(IDispatchManagementControl), binding, "").Behaviors.Add(new MonoWebHttpBehavior());
                _ServiceHost.Open();
                Log("Info", "Management API listening on " + BaseAddress);
            }
            _Ready = true;
        }

        /// <summary>
        /// Stops the management API, the message loop, the tasks and the data sources.
        /// </summary>
        public void Stop()
        {
            _Ready = false;
            _Stop.Set();
            if (_ServiceHost != null)
                _ServiceHost.Close();
            if (_Loop != null)
                _Loop.Join();
            foreach (var task in _Tasks.Values)
                task.Join(TimeSpan.FromSeconds(30));
            foreach (var dataSource in DataSources)
            {
                try
                {
                    dataSource.Stop();
                }
                catch (Exception ex)
                {
                    Log("Error", "Data source " + dataSource.GetType().FullName + " did not stop: " + ex.Message);
                }
            }
            ScriptEngine.LogMessageEvent -= ScriptEngine_LogMessageEvent;
            Log("Info", "Stopped");
        }

        private void StartDataSources()
        {
            var serverClasses = ScriptingQueueConnections.Config.Queues.OfType<ScriptingQueueConnectionsSection.QueuesElementCollection.QueueElement>()
                .Select(a => a.ServerClass).Where(a => !string.IsNullOrEmpty(a));
            var types = new List<Type>();
            foreach (var serverClass in serverClasses)
            {
                var type = Type.GetType(serverClass) ?? typeof(ScriptEngine).Assembly.GetType(serverClass) ?? ScriptEngine.GetMissingType(serverClass);
                // listening queues are served by MsMqDataSource, which reads them from the same section
                if (type != null && typeof(IListeningQueue).IsAssignableFrom(type))
                    type = typeof(MsMqDataSource);
                if (type == null || !typeof(IScriptingDataSource).IsAssignableFrom(type))
                {
                    Log("Error", "Data source " + serverClass + " not found");
                    continue;
                }
                if (!types.Contains(type))
                    types.Add(type);
            }
            foreach (var type in types)
            {
                try
                {
                    var dataSource = (IScriptingDataSource)Activator.CreateInstance(type);
                    dataSource.Initialize(this);
                    dataSource.Start();
                    DataSources.Add(dataSource);
                    Log("Info", "Started data source " + type.FullName);
                }
                catch (Exception ex)
                {
                    Log("Error", "Data source " + type.FullName + " did not start: " + ex.Message);
                }
            }
        }

        #endregion

        #region Scripts

        /// <summary>
        /// Compiles the running scripts, modules first, and drops those no longer running.
        /// </summary>
        public void LoadScripts()
        {
            var running = DispatchMessageTypeAdapter.GetRunningScripts();
            foreach (var script in running.OrderBy(a => IsModule(a) ? 0 : 1))
            {
                try
                {
                    Install(script);
                }
                catch (Exception ex)
                {
                    Log("Error", "Script " + script.Name + " not loaded: " + ex.Message);
                }
            }
            foreach (var name in Scripts.Keys.Where(a => running.All(b => b.Name != a)))
                Scripts.Remove(name);
        }

        /// <summary>
        /// Compiles the running version of one script and puts it in place of the one running.
        /// </summary>
        /// <returns>the compile errors</returns>
        public List<CompilerError> ReloadScript(string name)
        {
            var script = DispatchMessageTypeAdapter.GetRunningScripts().FirstOrDefault(a => a.Name == name);
            if (script != null)
                return Install(script);
            Scripts.Remove(name);
            return new List<CompilerError>();
        }

        /// <summary>
        /// Compiles a script under a design name, so the running one stays as it is.
        /// </summary>
        public List<CompilerError> DesignCompile(DispatchMessageType script)
        {
            var design = script.Clone();
            design.Name = "__debug__" + script.Name;
            return Compile(design);
        }

        private List<CompilerError> Install(DispatchMessageType script)
        {
            var running = GetScript(script.Name);
            var errors = Compile(script);
            script.Statistic = running == null ? new ScriptStatistic(script.Name) : running.Statistic;
            script.IsPaused = running != null && running.IsPaused;
            var failed = errors.Any(a => !a.IsWarning);
            if (failed)
            {
                script.CompileErrors = string.Join(Environment.NewLine, errors.Select(a => string.Format("({0},{1}): {2}", a.Line, a.Column, a.ErrorText)));
                script.Statistic.State = "CompileError";
                script.Statistic.LastErrorString = script.CompileErrors;
                Log("Error", "Script " + script.Name + " did not compile: " + script.CompileErrors);
            }
            else
            {
                script.Statistic.State = script.IsPaused ? "Paused" : "Running";
            }
            ScriptEngine.EventScriptCache.Remove(script.Name);
            ScriptEngine.TaskScriptsCache.Remove(script.Name);
            ScriptEngine.EndpointScriptCache.Remove(script.Name);
            if (IsModule(script) && !failed)
                ScriptEngine.Modules[script.Name] = ScriptEngine.Compiled[script.AssemblyName];
            Scripts[script.Name] = script;
            if (_Ready && script.MessageType == MessageTypeEnum.Task.ToString())
                StartTask(script.Name);
            return errors;
        }

        /// <summary>
        /// Compiles a script by its language against its additional references and the modules'
        /// files; error lines count from the first line of its body.
        /// </summary>
        private List<CompilerError> Compile(DispatchMessageType script)
        {
            var definition = ScriptEngine.GetScript(script);
            var references = GetProperties<EventProperties>(script).AdditionalReferences.Concat(Scripts.Values
                .Where(a => a.Name != script.Name && ScriptEngine.Modules.ContainsKey(a.Name)).Select(a => ScriptEngine.CachedFiles[a.AssemblyName])).ToArray();
            var errors = definition.Language == ScriptLanguageEnum.VB
                ? ScriptEngine.CompileVB(script.AssemblyName, definition.Text, false, references)
                : ScriptEngine.Compile(script.AssemblyName, definition.Text, false, references);
            foreach (var error in errors)
                error.Line -= definition.HeaderLineCount - 1;
            return errors;
        }

        private static bool IsModule(DispatchMessageType script)
        {
            return script.MessageType != null && script.MessageType.EndsWith("Module");
        }

        /// <summary>
        /// The script's properties from its Configuration.
        /// </summary>
        public static T GetProperties<T>(DispatchMessageType script) where T : new()
        {
            return string.IsNullOrEmpty(script.Configuration) ? new T() : JsonConvert.DeserializeObject<T>(script.Configuration) ?? new T();
        }

        /// <summary>
        /// The running script of that name, or null.
        /// </summary>
        public DispatchMessageType GetScript(string name)
        {
            return name != null && Scripts.ContainsKey(name) ? Scripts[name] : null;
        }

        /// <summary>
        /// Runs a script and keeps its statistic.
        /// </summary>
        private object Measure(DispatchMessageType script, Func<object> run)
        {
            var statistic = script.Statistic;
            var watch = Stopwatch.StartNew();
            try
            {
                var result = run();
                lock (statistic)
                    statistic.LastSuccessfulExecutionTime = DateTime.UtcNow;
                return result;
            }
            catch (Exception ex)
            {
                lock (statistic)
                {
                    statistic.FailureCount++;
                    statistic.FailureTime = DateTime.UtcNow;
                    statistic.LastErrorString = ex.Message;
                }
                LogMessage(new ScriptLogMessageArgs(script.Name, "Error", ex.Message));
                throw;
            }
            finally
            {
                lock (statistic)
                {
                    statistic.ExecutionCount++;
                    statistic.ExecutionTime += watch.ElapsedMilliseconds;
                    statistic.LastExecutionTime = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Runs an endpoint script for a request.
        /// </summary>
        public object ExecuteEndpoint(DispatchMessageType script, string content, string user)
        {
            return Measure(script, () => ScriptEngine.ExecuteEndpoint(script, content, user, false));
        }

        private void NotifyFailure(DispatchMessageType script, string subject, Exception ex, string data)
        {
            var properties = GetProperties<EventProperties>(script);
            var failure = new FailureEvent { Name = script.Name, Subject = subject, Message = ex + Environment.NewLine + Environment.NewLine + data };
            if (!properties.SupressEmailNotify)
                SendEmail(failure, properties.NotifyOnFailure);
            if (!properties.SupressSMSNotify)
                SendSMS(failure, properties.SMSNotifyOnFailure);
        }

        #endregion

        #region Tasks

        private void StartTask(string name)
        {
            if (_Tasks.ContainsKey(name))
                return;
            var thread = new Thread(() => TaskLoop(name)) { IsBackground = true, Name = "Task " + name };
            _Tasks[name] = thread;
            thread.Start();
        }

        /// <summary>
        /// Runs a task at start when it says so and then every IntervalInSeconds, as long as it is
        /// a running task.
        /// </summary>
        private void TaskLoop(string name)
        {
            try
            {
                var script = GetScript(name);
                if (script != null && GetProperties<TaskScriptProperties>(script).ExecuteOnStartup)
                    RunTask(script);
                while (script != null)
                {
                    var interval = TimeSpan.FromSeconds(GetProperties<TaskScriptProperties>(script).IntervalInSeconds);
                    script.Statistic.NextExecutionTime = DateTime.UtcNow.Add(interval);
                    if (_Stop.WaitOne(interval))
                        break;
                    script = GetScript(name);
                    if (script != null && !script.IsPaused)
                        RunTask(script);
                }
            }
            finally
            {
                _Tasks.Remove(name);
            }
        }

        private void RunTask(DispatchMessageType script)
        {
            try
            {
                Measure(script, () => { ScriptEngine.ExecuteTask(script, _Stop); return null; });
            }
            catch (Exception ex)
            {
                NotifyFailure(script, "Task " + script.Name + " failed", ex, "");
            }
        }

        #endregion

        #region Message loop

        private void MessageLoop()
        {
            do
            {
                try
                {
                    ProcessMessages();
                }
                catch (Exception ex)
                {
                    Log("Error", "Message loop: " + ex);
                }
            } while (WaitHandle.WaitAny(new WaitHandle[] { _Stop, _Wake }, PollInterval) != 0);
        }

        /// <summary>
        /// One pass of the message loop: takes the new messages, then runs the free heads of the
        /// dynamic queues and the other messages whose scripts are not paused.
        /// </summary>
        public void ProcessMessages()
        {
            foreach (var message in DispatchMessageAdapter.GetNewMessages(true))
            {
                if (_Taken.ContainsKey(message.Id))
                    continue;
                _Taken[message.Id] = message;
                var queueName = message.GetArguments().TargetQueueName;
                if (string.IsNullOrEmpty(queueName))
                {
                    Context.Queue.Enqueue(message);
                    continue;
                }
                lock (_Queues)
                {
                    HeldQueue queue;
                    if (!_Queues.TryGetValue(queueName, out queue))
                        _Queues[queueName] = queue = new HeldQueue();
                    queue.Waiting.Add(message);
                }
            }

            foreach (var queueName in QueueNames())
            {
                DispatchMessage message;
                while ((message = NextInQueue(queueName)) != null)
                {
                    Run(message);
                    if (!Release(queueName, message, false))
                        break;
                }
            }

            var paused = new List<DispatchMessage>();
            DispatchMessage next;
            while (Context.Queue.TryDequeue(out next))
            {
                var script = GetScript(next.Name);
                if (script != null && script.IsPaused)
                {
                    paused.Add(next);
                    continue;
                }
                Run(next);
                _Taken.Remove(next.Id);
            }
            paused.ForEach(Context.Queue.Enqueue);
        }

        private List<string> QueueNames()
        {
            lock (_Queues)
                return _Queues.Keys.ToList();
        }

        /// <summary>
        /// Releases an acknowledged head and takes the next message of the queue, in Id order,
        /// when the queue is free.
        /// </summary>
        /// <returns>the message to run, or null when the queue is held or empty</returns>
        private DispatchMessage NextInQueue(string queueName)
        {
            lock (_Queues)
            {
                HeldQueue queue;
                if (!_Queues.TryGetValue(queueName, out queue))
                    return null;
                if (queue.Head != null && queue.Head.Status == StatusTypes.PendingAck && AckManager.State(queue.Head.Id) != "")
                {
                    AckManager.Remove(queue.Head.Id);
                    _Taken.Remove(queue.Head.Id);
                    queue.Head = null;
                }
                if (queue.Head != null)
                    return null;
                var next = queue.Waiting.OrderBy(a => a.Id).FirstOrDefault();
                if (next == null)
                {
                    _Queues.Remove(queueName);
                    return null;
                }
                var script = GetScript(next.Name);
                if (script != null && script.IsPaused)
                    return null;
                queue.Waiting.Remove(next);
                queue.Head = next;
                queue.HeldSince = DateTime.UtcNow;
                // a message found waiting for its acknowledgement holds the queue again
                if (next.Status == StatusTypes.PendingAck)
                    return null;
                // only an acknowledgement that comes after this run releases the queue
                AckManager.Remove(next.Id);
                return next;
            }
        }

        /// <summary>
        /// Frees the queue that the message holds unless it waits for its acknowledgement.
        /// </summary>
        private bool Release(string queueName, DispatchMessage message, bool cleared)
        {
            lock (_Queues)
            {
                HeldQueue queue;
                if (!_Queues.TryGetValue(queueName, out queue) || queue.Head != message)
                    return true;
                if (!cleared && (message.Status == StatusTypes.PendingAck || message.Status == StatusTypes.Executing))
                    return false;
                AckManager.Remove(message.Id);
                // a cleared message still pending stays taken, so it does not hold the queue again
                if (message.Status != StatusTypes.PendingAck)
                    _Taken.Remove(message.Id);
                queue.Head = null;
                return true;
            }
        }

        /// <summary>
        /// Runs a message through the running event script of its name and saves it with the
        /// status that came back, or Failed with the error.
        /// </summary>
        private void Run(DispatchMessage message)
        {
            var script = GetScript(message.Name);
            if (script == null || script.MessageType != MessageTypeEnum.Event.ToString())
            {
                message.Status = StatusTypes.Failed;
                message.Errors = "No running event script named " + message.Name;
                Log("Error", message.Errors + " for message " + message.Id);
            }
            else
            {
                message.Status = StatusTypes.Executing;
                DispatchMessageAdapter.Save(message);
                try
                {
                    Measure(script, () => { ScriptEngine.Execute(script, message); return null; });
                }
                catch (Exception ex)
                {
                    message.Status = StatusTypes.Failed;
                    message.Errors = ex.Message;
                    NotifyFailure(script, string.Format("{0} failed on message {1}", script.Name, message.Id), ex, message.Data);
                }
            }
            message.ProcessedTime = DateTime.UtcNow;
            DispatchMessageAdapter.Save(message);
        }

        /// <summary>
        /// The dynamic queues; expired ones have been held longer than their message's
        /// AutoQueueTimeout seconds.
        /// </summary>
        public List<DynamicQueue> GetQueues(bool expiredOnly)
        {
            lock (_Queues)
            {
                return _Queues.Where(a => !expiredOnly || (a.Value.Head != null && a.Value.Head.GetArguments().AutoQueueTimeout > 0 &&
                                                           a.Value.HeldSince.AddSeconds(a.Value.Head.GetArguments().AutoQueueTimeout) < DateTime.UtcNow))
                    .Select(a => new DynamicQueue { Name = a.Key, Message = a.Value.Head, QueueCount = a.Value.Waiting.Count }).ToList();
            }
        }

        /// <summary>
        /// Frees a held queue; with reset its cancelled messages are taken up again.
        /// </summary>
        public void ClearQueueLock(string queueName, bool reset)
        {
            HeldQueue queue;
            lock (_Queues)
            {
                if (_Queues.TryGetValue(queueName, out queue) && queue.Head != null)
                    Release(queueName, queue.Head, true);
            }
            if (reset)
                DispatchMessageAdapter.ResetLocked(queueName);
            Log("Info", "Queue lock cleared: " + queueName);
            _Wake.Set();
        }

        /// <summary>
        /// Cancels the messages of a dynamic queue and drops the queue.
        /// </summary>
        public bool CancelQueue(string queueName, string cancelledBy)
        {
            var ids = new List<long>();
            lock (_Queues)
            {
                HeldQueue queue;
                if (!_Queues.TryGetValue(queueName, out queue))
                    return false;
                if (queue.Head != null && queue.Head.Status != StatusTypes.Executing)
                {
                    ids.Add(queue.Head.Id);
                    AckManager.Remove(queue.Head.Id);
                }
                ids.AddRange(queue.Waiting.Select(a => a.Id));
                ids.ForEach(a => _Taken.Remove(a));
                _Queues.Remove(queueName);
            }
            if (ids.Count > 0)
                DispatchMessageAdapter.SetMessageList(new ResetMessageList { Status = StatusTypes.Cancelled, IdList = ids }, cancelledBy);
            Log("Info", string.Format("Queue {0} cancelled by {1}: {2} messages", queueName, cancelledBy, ids.Count));
            return true;
        }

        #endregion

        #region Logs and statistics

        private void ScriptEngine_LogMessageEvent(object sender, ScriptLogMessageArgs e)
        {
            LogMessage(e);
        }

        private void Log(string level, object message)
        {
            LogMessage(new ScriptLogMessageArgs(LogCategory, level, message));
        }

        /// <summary>
        /// Recent log entries at or above a severity, of one category or all.
        /// </summary>
        public List<ScriptLogMessage> GetLogMessages(string severity, string category)
        {
            ScriptLogSeverityEnum level;
            if (!Enum.TryParse(severity, true, out level))
                level = ScriptLogSeverityEnum.Debug;
            return Context.LoggingQueue.Where(a => a.LogLevel >= level && (string.IsNullOrEmpty(category) || string.Equals(a.Category, category, StringComparison.OrdinalIgnoreCase)))
                .Cast<ScriptLogMessage>().ToList();
        }

        /// <summary>
        /// Each data source's state and the states set through SetInformationStatistics.
        /// </summary>
        public List<DataSourceState> GetDataSourceStates()
        {
            return DataSources.Select(a => a.GetState()).Concat(Context.DataCollectorStats.Values.OfType<DataSourceState>()).ToList();
        }

        #endregion

        #region IScriptingManagerHost

        public bool IsSystemReady()
        {
            return _Ready;
        }

        public bool ScriptExists(string name)
        {
            return GetScript(name) != null;
        }

        /// <summary>
        /// Runs a running script now: an endpoint gives its result, an event the message it ran.
        /// </summary>
        public object ExecuteScript(string name, string context, object arguments)
        {
            var script = GetScript(name);
            if (script == null)
                throw new ApplicationException("Script [" + name + "] is not running");
            if (script.MessageType == MessageTypeEnum.Endpoint.ToString())
                return ExecuteEndpoint(script, context, "");
            if (script.MessageType == MessageTypeEnum.Task.ToString())
                return Measure(script, () => { ScriptEngine.ExecuteTask(script, _Stop); return null; });
            if (script.MessageType != MessageTypeEnum.Event.ToString())
                throw new ApplicationException("Script [" + name + "] is a module");

            var message = new DispatchMessage
            {
                CreateTime = DateTime.UtcNow,
                Name = name,
                Source = "ExecuteScript",
                Data = context,
                Arguments = arguments == null ? "" : arguments as string ?? JsonConvert.SerializeObject(arguments),
                Status = StatusTypes.NotProcessed
            };
            Measure(script, () => { ScriptEngine.Execute(script, message); return null; });
            return message;
        }

        /// <summary>
        /// Stores a message for the loop and wakes the loop.
        /// </summary>
        public void SendMessage(string source, string name, string message, string args = "")
        {
            CreateMessage(source, name, message, args);
            _Wake.Set();
        }

        public void CreateMessage(string source, string name, string message, string args = "")
        {
            Store(new DispatchMessage { Source = source, Name = name, Data = message, Arguments = args });
        }

        /// <summary>
        /// Stores a NotProcessed message.
        /// </summary>
        public void Store(DispatchMessage message)
        {
            message.Status = StatusTypes.NotProcessed;
            DispatchMessageAdapter.Save(message);
        }

        public void Wake()
        {
            _Wake.Set();
        }

        /// <summary>
        /// Keeps the entry for the Logs operation and writes it to the log.
        /// </summary>
        public void LogMessage(ScriptLogMessageArgs msg)
        {
            Context.LoggingQueue.Enqueue(msg);
            ScriptLogMessageArgs dropped;
            while (Context.LoggingQueue.Count > MaxLogEntries)
                Context.LoggingQueue.TryDequeue(out dropped);

            var text = msg.LogMessage as string ?? JsonConvert.SerializeObject(msg.LogMessage);
            switch (msg.LogLevel)
            {
                case ScriptLogSeverityEnum.Debug: ConfigLogger.Instance.LogDebug(msg.Category, text); break;
                case ScriptLogSeverityEnum.Info: ConfigLogger.Instance.LogInfo(msg.Category, text); break;
                case ScriptLogSeverityEnum.Warning: ConfigLogger.Instance.LogWarning(msg.Category, text); break;
                case ScriptLogSeverityEnum.Error: ConfigLogger.Instance.LogError(msg.Category, text); break;
                default: ConfigLogger.Instance.LogCritical(msg.Category, text); break;
            }
        }

        /// <summary>
        /// Records a message sent or received as an entry of the Transaction log category.
        /// </summary>
        public void CreateTransactionEntry(TransactionEntry entry)
        {
            LogMessage(new ScriptLogMessageArgs("Transaction", "Info", entry));
        }

        public void SetInformationStatistics(string key, object stats)
        {
            Context.DataCollectorStats[key] = stats;
        }

        /// <summary>
        /// Mails a failure to the recipients of the notification settings.
        /// </summary>
        public bool SendEmail(FailureEvent args)
        {
            return SendEmail(args, null);
        }

        private bool SendEmail(FailureEvent args, string additionalTo)
        {
            var error = _Mail.SendMessageWithConfig(ScriptingEmailLibrary.ConfigurationFile, Split(additionalTo), args.Subject, args.Message);
            if (error != "")
                Log("Warning", "Failure mail for " + args.Name + " not sent: " + error);
            return error == "";
        }

        /// <summary>
        /// Texts a failure's subject to the SMS addresses of the notification settings.
        /// </summary>
        public void SendSMS(FailureEvent fe)
        {
            SendSMS(fe, null);
        }

        private void SendSMS(FailureEvent fe, string additionalTo)
        {
            var config = ScriptingEmailLibrary.ReadConfiguration<NotificationConfigEx>(ScriptingEmailLibrary.ConfigurationFile);
            var error = ScriptingSMSLibrary.SendMessage(_Mail, config.SMSTo.Concat(Split(additionalTo)).ToArray(), fe.Subject);
            if (error != "")
                Log("Warning", "Failure SMS for " + fe.Name + " not sent: " + error);
        }

        private static string[] Split(string addresses)
        {
            return (addresses ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).ToArray();
        }

        #endregion
    }
}
