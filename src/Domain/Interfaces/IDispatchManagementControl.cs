/*
 * Declares the WCF REST contract for managing the dispatch service. Each operation pairs an HTTP
 * verb with a URI template, binds template variables to parameters by name and, in Bare style,
 * maps the request body directly onto the remaining parameter. The routes cover script compiling,
 * running and inspection, datasources, messages and queues, a key/value state store, and
 * notification settings.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using RENRITIA.Library.WCFExtensions;

namespace RENRITIA.Library.Domain.Interfaces
{
    /// <summary>
    /// Templates are matched against the path relative to the service base address. Where a literal
    /// segment and a variable fit the same position, WCF prefers the template with the literal.
    /// </summary>
    [ServiceContract]
    public interface IDispatchManagementControl
    {
        /// <summary>
        /// The wildcard template matches every path, so an OPTIONS request to any route, such as a
        /// CORS preflight, is dispatched here.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method="OPTIONS", UriTemplate = "*")]
        void Options();

        [OperationContract]
        [WebInvoke(Method="POST", UriTemplate = "Compile", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void Compile();

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Configuration", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        object GetConfiguration();

        /// <summary>
        /// ctx is an optional query value, so a request without it binds null to context. name must
        /// fit in one path segment.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "EndPoint/{name}?ctx={context}", RequestFormat = WebMessageFormat.Json,
        BodyStyle = WebMessageBodyStyle.Bare)]
        object ExecuteGETEndPoint(string name, string context);

        /// <summary>
        /// Only this operation and ExecutePOSTEndPointAuth carry BasicAuthenticationInvoker. No
        /// other operation here declares an invoker.
        /// </summary>
        [OperationContract]
        [BasicAuthenticationInvoker]
        [WebInvoke(Method = "GET", UriTemplate = "User", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        object UserInfo();

        /// <summary>
        /// A Stream parameter receives the raw request body unparsed, so the JSON request format
        /// does not apply to it. WCF requires the stream to be the only body parameter.
        /// </summary>
        [OperationContract]
        [BasicAuthenticationInvoker]
        [WebInvoke(Method = "POST", UriTemplate = "EndPointAuth/{name}", RequestFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        object ExecutePOSTEndPointAuth(string name, System.IO.Stream context);


        /// <summary>
        /// Uses the same route shape as ExecuteGETEndPoint, but the caller's input arrives as the
        /// raw body rather than the ctx query value.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "EndPoint/{name}", RequestFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        object ExecutePOSTEndPoint(string name, System.IO.Stream streamdata);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "RunScript/{name}", RequestFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        object ExecutePOSTScript(string name, System.IO.Stream streamdata);

        /// <summary>
        /// Unlike CompileScript, the JSON body is deserialized into a DispatchMessageType. In Bare
        /// style the body is that object itself, not wrapped in a property named scriptText.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "CompileScript2/{name}", RequestFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        object CompileScript2(string name, DispatchMessageType scriptText);

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "ReloadScript/{name}", RequestFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        object ReloadScript(string name);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "CompileScript/{name}", RequestFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        object CompileScript(string name, System.IO.Stream scriptText);


        /// <summary>
        /// GET Scripts/Stats/x and Scripts/Production/x match the literal templates of GetStats and
        /// ProductionScripts first, so cmd never receives "Stats" or "Production" here.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Scripts/{cmd}/{scriptName}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        ScriptStatistic ExecuteScriptAction(string cmd, string scriptName);

        /// <summary>
        /// Path variables bind only to string parameters, which is why id is text. GET
        /// Scripts/Stats goes to GetAllStats, so a script whose id is "Stats" cannot be fetched
        /// through this route.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Scripts/{id}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        DispatchMessageType GetScript(string id);

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Definitions", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        ScriptDefinitions GetScriptDefinitions();

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Datasources", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        List<DataSourceState> GetAllDatasources();

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Scripts/Stats", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        List<ScriptStatistic> GetAllStats();

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Scripts/Stats/{name}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        ScriptStatistic GetStats(string name);

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Scripts/Production/{kind}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        List<DispatchMessageType> ProductionScripts(string kind);

        /// <summary>
        /// cutoffDate arrives as an optional string and is null when absent. Messages/Summary
        /// belongs to GetSummary, so topic is never "Summary" here.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Messages/{topic}?cutoffDate={cutoffDate}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        List<DispatchMessage> FindActive(string topic, string cutoffDate);

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Messages/History/{messageTypeId}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        List<DispatchMessage> GetMessageHistory(string messageTypeId);

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Message/{id}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        DispatchMessage GetMessage(string id);

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "ExpiredQueues", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        object GetExpiredQueues();

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Queues", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        object GetQueues();

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ClearQueueLock", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void ClearQueueLock(ClearQueueLockMessage msg);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "CancelQueue", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        bool CancelQueue(CancelQueueMessage msg);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "Cancel", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        bool CancelMessage(CancelMessage msg);

        /// <summary>
        /// In Bare style the body is a bare JSON number, for example 42, not an object with an id
        /// property.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "Message/Resend", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        bool ResendMessage(long id);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "Search", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        List<DispatchMessage> FindMessages(SearchArguments args);

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Messages/Summary", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        ServiceStatus GetSummary();

        /// <summary>
        /// Both query values are optional. For example, Logs/?severity=Error gives category null.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "Logs/?severity={severityLevel}&category={category}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        List<ScriptLogMessage> GetLogMessages(string severityLevel, string category);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "CreateMessage", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void CreateMessage(ExecuteScriptMessage msg);

        /// <summary>
        /// GET, DELETE and POST share the State/ path and are told apart only by verb. All of them
        /// take their inputs from the query string.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "State/?find={searchname}&value={searchvalue}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        List<StateEntry> FindStates(string searchname, string searchvalue);

        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "State/?itemKey={itemKey}&value={value}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void StateDelete(string itemKey, string value);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "State/?itemKey={itemKey}&value={value}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        StateEntry StateGetOrSet(string itemKey, string value);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SetMessageListState", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void SetMessageListState(ResetMessageList msg);

        /// <summary>
        /// GET and POST share this route, and the POST body is deserialized into
        /// NotificationConfigEx.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "NotificationConfig", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        NotificationConfigEx GetNotification();

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "NotificationConfig", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        NotificationConfigEx SetNotification(NotificationConfigEx msg);
    }
}
