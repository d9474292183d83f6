using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using RENRITIA.Library.WCFExtensions;

namespace RENRITIA.Library.Domain.Interfaces
{
    [ServiceContract]
    public interface IDispatchManagementControl
    {
        [WebInvoke(Method="OPTIONS", UriTemplate = "*")]
        void Options();

        [WebInvoke(Method="POST", UriTemplate = "Compile", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void Compile();

        [WebInvoke(Method = "GET", UriTemplate = "Configuration", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        object GetConfiguration();

        [WebInvoke(Method = "GET", UriTemplate = "EndPoint/{name}?ctx={context}", RequestFormat = WebMessageFormat.Json,
        BodyStyle = WebMessageBodyStyle.Bare)]
        object ExecuteGETEndPoint(string name, string context);

        [BasicAuthenticationInvoker]
        [WebInvoke(Method = "GET", UriTemplate = "User", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        object UserInfo();

        [BasicAuthenticationInvoker]
        [WebInvoke(Method = "POST", UriTemplate = "EndPointAuth/{name}", RequestFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        object ExecutePOSTEndPointAuth(string name, System.IO.Stream context);


        [WebInvoke(Method = "POST", UriTemplate = "EndPoint/{name}", RequestFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        object ExecutePOSTEndPoint(string name, System.IO.Stream streamdata);

        [WebInvoke(Method = "POST", UriTemplate = "RunScript/{name}", RequestFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        object ExecutePOSTScript(string name, System.IO.Stream streamdata);

        [WebInvoke(Method = "POST", UriTemplate = "CompileScript2/{name}", RequestFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        object CompileScript2(string name, DispatchMessageType scriptText);

        [WebInvoke(Method = "GET", UriTemplate = "ReloadScript/{name}", RequestFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        object ReloadScript(string name);

        [WebInvoke(Method = "POST", UriTemplate = "CompileScript/{name}", RequestFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.Bare)]
        object CompileScript(string name, System.IO.Stream scriptText);


        [WebInvoke(Method = "GET", UriTemplate = "Scripts/{cmd}/{scriptName}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        ScriptStatistic ExecuteScriptAction(string cmd, string scriptName);

        [WebInvoke(Method = "GET", UriTemplate = "Scripts/{id}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        DispatchMessageType GetScript(string id);

        [WebInvoke(Method = "GET", UriTemplate = "Definitions", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        ScriptDefinitions GetScriptDefinitions();

        [WebInvoke(Method = "GET", UriTemplate = "Datasources", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        List<DataSourceState> GetAllDatasources();

        [WebInvoke(Method = "GET", UriTemplate = "Scripts/Stats", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        List<ScriptStatistic> GetAllStats();

        [WebInvoke(Method = "GET", UriTemplate = "Scripts/Stats/{name}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        ScriptStatistic GetStats(string name);

        [WebInvoke(Method = "GET", UriTemplate = "Scripts/Production/{kind}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        List<DispatchMessageType> ProductionScripts(string kind);

        [WebInvoke(Method = "GET", UriTemplate = "Messages/{topic}?cutoffDate={cutoffDate}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        List<DispatchMessage> FindActive(string topic, string cutoffDate);

        [WebInvoke(Method = "GET", UriTemplate = "Messages/History/{messageTypeId}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        List<DispatchMessage> GetMessageHistory(string messageTypeId);

        [WebInvoke(Method = "GET", UriTemplate = "Message/{id}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        DispatchMessage GetMessage(string id);

        [WebInvoke(Method = "GET", UriTemplate = "ExpiredQueues", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        object GetExpiredQueues();

        [WebInvoke(Method = "GET", UriTemplate = "Queues", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        object GetQueues();

        [WebInvoke(Method = "POST", UriTemplate = "ClearQueueLock", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void ClearQueueLock(ClearQueueLockMessage msg);

        [WebInvoke(Method = "POST", UriTemplate = "CancelQueue", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        bool CancelQueue(CancelQueueMessage msg);

        [WebInvoke(Method = "POST", UriTemplate = "Cancel", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        bool CancelMessage(CancelMessage msg);

        [WebInvoke(Method = "POST", UriTemplate = "Message/Resend", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        bool ResendMessage(long id);

        [WebInvoke(Method = "POST", UriTemplate = "Search", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        List<DispatchMessage> FindMessages(SearchArguments args);

        [WebInvoke(Method = "GET", UriTemplate = "Messages/Summary", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        ServiceStatus GetSummary();

        [WebInvoke(Method = "GET", UriTemplate = "Logs/?severity={severityLevel}&category={category}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        List<ScriptLogMessage> GetLogMessages(string severityLevel, string category);

        [WebInvoke(Method = "POST", UriTemplate = "CreateMessage", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void CreateMessage(ExecuteScriptMessage msg);

        [WebInvoke(Method = "GET", UriTemplate = "State/?find={searchname}&value={searchvalue}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        List<StateEntry> FindStates(string searchname, string searchvalue);

        [WebInvoke(Method = "DELETE", UriTemplate = "State/?itemKey={itemKey}&value={value}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void StateDelete(string itemKey, string value);

        [WebInvoke(Method = "POST", UriTemplate = "State/?itemKey={itemKey}&value={value}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        StateEntry StateGetOrSet(string itemKey, string value);

        [WebInvoke(Method = "POST", UriTemplate = "SetMessageListState", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void SetMessageListState(ResetMessageList msg);

        [WebInvoke(Method = "GET", UriTemplate = "NotificationConfig", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        NotificationConfigEx GetNotification();

        [WebInvoke(Method = "POST", UriTemplate = "NotificationConfig", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        NotificationConfigEx SetNotification(NotificationConfigEx msg);
    }
}
