/*
 * Implements the host's REST management API: running endpoints and scripts, compiling and
 * controlling scripts, managing messages, queues and state, and reading server and notification
 * settings. One instance serves all requests concurrently, so it keeps no state of its own beyond
 * the host reference; most calls forward to the host or to the static data adapters. Calls that
 * store or release work, such as creating, resending or resetting messages or resuming a script,
 * call the host's Wake afterwards. Several errors go through Refuse, which sets the HTTP status on
 * the current response and returns a failed result.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using BitFactory.Logging;
using RENRITIA.Library.DataAccess;
using RENRITIA.Library.DataAccess.Adapter;
using RENRITIA.Library.Domain;
using RENRITIA.Library.Domain.Configuration;
using RENRITIA.Library.Domain.Interfaces;
using RENRITIA.Library.MessageQ;
using RENRITIA.Library.Scripting;
using Newtonsoft.Json;

namespace RENRITIA.Library.Services.ServiceModel
{
    /// <summary>
    /// The REST management API of a running host.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class DispatchManagementService : IDispatchManagementControl
    {
        const string LogCategory = "DispatchManagementService";

        private readonly ScriptingManagerHost _Host;

        public DispatchManagementService(ScriptingManagerHost host)
        {
            _Host = host;
        }

        /// <summary>
        /// Reads the whole request body as text and disposes the stream together with the reader.
        /// </summary>
        private static string Read(Stream stream)
        {
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Answers the request with an error status and the reason.
        /// </summary>
        private static InvokeScriptResult Refuse(HttpStatusCode status, string message)
        {
            // Needs a current web operation, so it works only while a request is being served.
            WebOperationContext.Current.OutgoingResponse.StatusCode = status;
            return new InvokeScriptResult { Success = false, Message = message };
        }

        private static string CurrentUser()
        {
            // The user name comes from the User-Name request header and is empty when the header
            // is absent.
            return WebOperationContext.Current.IncomingRequest.Headers["User-Name"] ?? "";
        }

        private static string RemoteAddress()
        {
            var properties = OperationContext.Current.IncomingMessageProperties;
            // Empty when the transport supplies no remote endpoint property.
            return properties.ContainsKey(RemoteEndpointMessageProperty.Name) ? ((RemoteEndpointMessageProperty)properties[RemoteEndpointMessageProperty.Name]).Address : "";
        }

        public void Options()
        {
            var headers = WebOperationContext.Current.OutgoingResponse.Headers;
            headers["Access-Control-Allow-Origin"] = "*";
            headers["Access-Control-Allow-Methods"] = "GET, POST, DELETE, OPTIONS";
            headers["Access-Control-Allow-Headers"] = "Content-Type, Authorization";
            // Preflight answer for any origin; browsers may cache it for 86400 seconds, one day.
            headers["Access-Control-Max-Age"] = "86400";
        }

        #region Endpoints

        /// <summary>
        /// Runs a running endpoint; one that needs basic authentication runs only for a user.
        /// </summary>
        private object RunEndpoint(string name, string content, string user)
        {
            var script = _Host.GetScript(name);
            // Only scripts the host is currently running count, and only those whose kind is
            // Endpoint; anything else is answered with 404.
            if (script == null || script.MessageType != MessageTypeEnum.Endpoint.ToString())
                return Refuse(HttpStatusCode.NotFound, "No running endpoint named " + name);
            // A null user marks an unauthenticated route. Only ExecutePOSTEndPointAuth passes a
            // non-null user, so an endpoint with HttpBasicAuthEnable set answers 403 on the GET
            // and plain POST routes.
            if (user == null && ScriptingManagerHost.GetProperties<EndpointProperties>(script).HttpBasicAuthEnable)
                return Refuse(HttpStatusCode.Forbidden, "Endpoint " + name + " runs only through EndPointAuth");
            // Null becomes an empty user name for the endpoint.
            return _Host.ExecuteEndpoint(script, content, user ?? "");
        }

        public object ExecuteGETEndPoint(string name, string context)
        {
            return RunEndpoint(name, context, null);
        }

        public object UserInfo()
        {
            return CurrentUser();
        }

        public object ExecutePOSTEndPointAuth(string name, Stream context)
        {
            return RunEndpoint(name, Read(context), CurrentUser());
        }

        public object ExecutePOSTEndPoint(string name, Stream streamdata)
        {
            return RunEndpoint(name, Read(streamdata), null);
        }

        #endregion

        #region Scripts

        public object ExecutePOSTScript(string name, Stream streamdata)
        {
            try
            {
                var result = _Host.ExecuteScript(name, Read(streamdata), null);
                // String results are returned as they are; anything else, including null, is sent
                // as its JSON text.
                return new InvokeScriptResult { Message = result as string ?? JsonConvert.SerializeObject(result) };
            }
            catch (Exception ex)
            {
                // Failures come back in the result body with Success false, and no error status is
                // set.
                return new InvokeScriptResult { Success = false, Message = ex.Message };
            }
        }

        public void Compile()
        {
            // Reloads every script through the host's LoadScripts.
            _Host.LoadScripts();
        }

        public object CompileScript2(string name, DispatchMessageType scriptText)
        {
            // The route's name overrides any name in the posted definition.
            scriptText.Name = name;
            return _Host.DesignCompile(scriptText);
        }

        public object ReloadScript(string name)
        {
            return _Host.ReloadScript(name);
        }

        /// <summary>
        /// Compiles the body against the stored script of that name (an event when there is none).
        /// </summary>
        public object CompileScript(string name, Stream scriptText)
        {
            // Uses the stored definition so the compile sees its kind and configuration; only the
            // posted text replaces Script.
            var script = DispatchMessageTypeAdapter.Get(name) ?? new DispatchMessageType { Name = name, MessageType = MessageTypeEnum.Event.ToString() };
            script.Script = Read(scriptText);
            return _Host.DesignCompile(script);
        }

        public ScriptStatistic ExecuteScriptAction(string cmd, string scriptName)
        {
            var script = _Host.GetScript(scriptName);
            if (script == null)
            {
                // Sets the status only; the method itself returns null as the body.
                Refuse(HttpStatusCode.NotFound, "");
                return null;
            }
            // Commands match regardless of case; a null command falls to the 400 case.
            switch ((cmd ?? "").ToLower())
            {
                case "pause":
                    script.IsPaused = true;
                    script.Statistic.State = "Paused";
                    break;
                case "resume":
                    script.IsPaused = false;
                    script.Statistic.State = "Running";
                    // Resume also calls the host's Wake, unlike pause and reset.
                    _Host.Wake();
                    break;
                case "reset":
                    script.Statistic.Reset();
                    break;
                default:
                    Refuse(HttpStatusCode.BadRequest, "");
                    return null;
            }
            // Only accepted commands are logged, because the 404 and 400 paths return before this.
            ConfigLogger.Instance.LogInfo(LogCategory, string.Format("{0} {1}", cmd, scriptName));
            return script.Statistic;
        }

        public DispatchMessageType GetScript(string id)
        {
            // A non-numeric id throws FormatException.
            var script = DispatchMessageTypeAdapter.Get(long.Parse(id));
            var running = script == null ? null : _Host.GetScript(script.Name);
            // A definition loaded from storage gets the live statistics of the running script with
            // the same name.
            if (running != null)
                script.Statistic = running.Statistic;
            return script;
        }

        public ScriptDefinitions GetScriptDefinitions()
        {
            // Kinds match the enum name exactly, and each list is sorted by name.
            Func<MessageTypeEnum, List<Definition>> definitions = kind => _Host.Scripts.Values.Where(a => a.MessageType == kind.ToString())
                .OrderBy(a => a.Name).Select(a => new Definition { Id = a.Id, Name = a.Name, Version = a.Version }).ToList();
            return new ScriptDefinitions
            {
                EventNames = definitions(MessageTypeEnum.Event),
                TaskNames = definitions(MessageTypeEnum.Task),
                EndPoints = definitions(MessageTypeEnum.Endpoint),
                Status = DispatchMessageAdapter.GetUniqueStatusList()
            };
        }

        public List<DataSourceState> GetAllDatasources()
        {
            return _Host.GetDataSourceStates();
        }

        public List<ScriptStatistic> GetAllStats()
        {
            // Statistics of every running script, ordered by script name.
            return _Host.Scripts.Values.OrderBy(a => a.Name).Select(a => a.Statistic).ToList();
        }

        public ScriptStatistic GetStats(string name)
        {
            var script = _Host.GetScript(name);
            // Null when no running script has that name.
            return script == null ? null : script.Statistic;
        }

        public List<DispatchMessageType> ProductionScripts(string kind)
        {
            // Here the kind is matched ignoring case, e.g. endpoint finds Endpoint scripts.
            return _Host.Scripts.Values.Where(a => string.Equals(a.MessageType, kind, StringComparison.OrdinalIgnoreCase)).OrderBy(a => a.Name).ToList();
        }

        #endregion

        #region Messages

        public List<DispatchMessage> FindActive(string topic, string cutoffDate)
        {
            DateTime cutoff;
            // A missing or unparseable cutoff means the last 24 hours, counted from now in UTC.
            if (!DateTime.TryParse(cutoffDate, out cutoff))
                cutoff = DateTime.UtcNow.AddDays(-1);
            return DispatchMessageAdapter.FindActiveMessages(topic, cutoff);
        }

        /// <summary>
        /// The last messages of a script, named by its type id or its name.
        /// </summary>
        public List<DispatchMessage> GetMessageHistory(string messageTypeId)
        {
            var script = _Host.Scripts.Values.FirstOrDefault(a => a.Id.ToString() == messageTypeId);
            // The argument is matched against the running scripts' ids; when none matches it is
            // used as a script name, and at most 100 messages are asked for.
            return DispatchMessageAdapter.GetPreviousMessageTypes(script == null ? messageTypeId : script.Name, 100);
        }

        public DispatchMessage GetMessage(string id)
        {
            return DispatchMessageAdapter.Get(long.Parse(id));
        }

        public bool CancelMessage(CancelMessage msg)
        {
            // Logs before cancelling, so the log entry exists even when Cancel returns false.
            ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Message {0} cancelled by {1}", msg.Id, msg.CancelledBy));
            return DispatchMessageAdapter.Cancel(msg.Id);
        }

        public bool ResendMessage(long id)
        {
            var resent = DispatchMessageAdapter.Resend(id);
            // Wakes the host even when Resend returned false.
            _Host.Wake();
            return resent;
        }

        public List<DispatchMessage> FindMessages(SearchArguments args)
        {
            return DispatchMessageAdapter.FindMessages(args);
        }

        public ServiceStatus GetSummary()
        {
            var summary = DispatchMessageAdapter.GetSummary();
            // Version of the assembly that holds ScriptEngine.
            summary.Version = typeof(ScriptEngine).Assembly.GetName().Version.ToString();
            // Working set in whole megabytes by integer division, e.g. 157,286,400 bytes gives
            // 150.
            summary.MBUsed = Process.GetCurrentProcess().WorkingSet64 / (1024 * 1024);
            return summary;
        }

        public void SetMessageListState(ResetMessageList msg)
        {
            // The caller's remote address is passed along with the request.
            DispatchMessageAdapter.SetMessageList(msg, RemoteAddress());
            _Host.Wake();
        }

        public void CreateMessage(ExecuteScriptMessage msg)
        {
            // Source defaults to CreateMessage when the request names none.
            _Host.Store(new DispatchMessage
            {
                Name = msg.Name,
                Source = string.IsNullOrEmpty(msg.Source) ? "CreateMessage" : msg.Source,
                Data = msg.Context,
                Arguments = msg.Arguments,
                UserDefinedKey = msg.UserDefinedKey
            });
            _Host.Wake();
        }

        #endregion

        #region Dynamic queues

        public object GetExpiredQueues()
        {
            return _Host.GetQueues(true);
        }

        public object GetQueues()
        {
            return _Host.GetQueues(false);
        }

        public void ClearQueueLock(ClearQueueLockMessage msg)
        {
            _Host.ClearQueueLock(msg.QueueName, msg.Reset);
        }

        public bool CancelQueue(CancelQueueMessage msg)
        {
            return _Host.CancelQueue(msg.QueueName, msg.CancelledBy);
        }

        #endregion

        #region State

        public List<StateEntry> FindStates(string searchname, string searchvalue)
        {
            return DispatchMessageStateAdapter.Find(searchname, searchvalue);
        }

        public void StateDelete(string itemKey, string value)
        {
            // An empty value deletes the whole key; otherwise only that value is deleted.
            if (string.IsNullOrEmpty(value))
                DispatchMessageStateAdapter.Delete(itemKey);
            else
                DispatchMessageStateAdapter.Delete(itemKey, value);
        }

        /// <summary>
        /// Sets the item's value when one is given, and answers the item.
        /// </summary>
        public StateEntry StateGetOrSet(string itemKey, string value)
        {
            // An empty value only reads; a non-empty one is stored first.
            if (!string.IsNullOrEmpty(value))
                DispatchMessageStateAdapter.Set(itemKey, value);
            // Keeps only the entry whose Item equals the key exactly, or null when there is none.
            return DispatchMessageStateAdapter.Find(itemKey, null).FirstOrDefault(a => a.Item == itemKey);
        }

        #endregion

        #region Server

        public List<ScriptLogMessage> GetLogMessages(string severityLevel, string category)
        {
            return _Host.GetLogMessages(severityLevel, category);
        }

        /// <summary>
        /// This server: its database connection, referenced DLLs and folders, connection strings
        /// and queue connections.
        /// </summary>
        public object GetConfiguration()
        {
            var aiDb = ConfigurationManager.ConnectionStrings["AiDb"];
            // The queue library is reported by its full type name, or null when ScriptEngine has
            // none.
            var definition = new ServerDefinition { Name = Environment.MachineName, QueueLibrary = ScriptEngine.QueueLibrary == null ? null : ScriptEngine.QueueLibrary.GetType().FullName };
            // The connection serves only to learn its database type and is disposed right after.
            using (var connection = SqlCommandFactory.GetDatabase("AiDb"))
                definition.Connection.ConnectionType = DbHelper.GetDatabaseConnectionType(connection);
            definition.Connection.SchemaUser = DbHelper.SchemaName;
            definition.Connection.AilNode = _Host.BaseAddress;
            // Reports the AiDb connection string and provider as they stand in the config.
            definition.Connection.AilConnectionString = aiDb.ConnectionString;
            definition.Connection.AilProviderName = aiDb.ProviderName;
            definition.DynamicDLL.AddRange(ScriptEngine.ReferencedAssemblies.Where(a => !string.IsNullOrEmpty(a)));
            // Comma-separated folder list, trimmed with empties dropped, e.g. lib, plugins,, gives
            // lib and plugins.
            definition.DynamicFolders.AddRange((ConfigurationManager.AppSettings["AssemblyReferenceFolders"] ?? "").Split(',').Select(a => a.Trim()).Where(a => a.Length > 0));
            definition.ConnectionStrings.AddRange(ConfigurationManager.ConnectionStrings.Cast<ConnectionStringSettings>().Select(a => new DataSourceConnection(a)));
            foreach (ScriptingQueueConnectionsSection.QueuesElementCollection.QueueElement queue in ScriptingQueueConnections.Config.Queues)
            {
                // OfType turns the untyped parameter collection into typed elements, kept in
                // config order.
                definition.QueueConnections.Add(new QueueConnection
                {
                    Name = queue.Name,
                    ClientClass = queue.ClientClass,
                    ServerClass = queue.ServerClass,
                    Parameters = queue.Parameters.OfType<ScriptingQueueConnectionsSection.QueuesElementCollection.QueueElement.ParametersElementCollection.ParameterElement>()
                        .Select(a => new QueueConnectionParameter { Name = a.Name, Value = a.Value }).ToList()
                });
            }
            return definition;
        }

        public NotificationConfigEx GetNotification()
        {
            // Reads the mail settings file as NotificationConfigEx, so the SMS list comes with the
            // mail settings; a missing file gives defaults.
            return ScriptingEmailLibrary.ReadConfiguration<NotificationConfigEx>(ScriptingEmailLibrary.ConfigurationFile);
        }

        /// <summary>
        /// Stores the notification settings in the mail settings file.
        /// </summary>
        public NotificationConfigEx SetNotification(NotificationConfigEx msg)
        {
            // Overwrites the whole settings file with the posted object as indented JSON, then
            // answers with what ReadConfiguration parses back from it.
            File.WriteAllText(ScriptingEmailLibrary.ConfigurationFile, JsonConvert.SerializeObject(msg, Formatting.Indented));
            return GetNotification();
        }

        #endregion
    }
}
