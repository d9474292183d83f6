using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Text;
using System.Xml;
using BitFactory.Logging;
using Newtonsoft.Json;

namespace RENRITIA.Library.WCFExtensions
{
    /// <summary>
    /// Web HTTP behavior for Mono: replies are written by Newtonsoft.Json, as Mono's serializer
    /// cannot write the objects behind the operations declared object, and a URL goes to the
    /// operation whose template has the most literal segments, as it does on .NET, where Mono
    /// takes the first template that matches.
    /// </summary>
    public class MonoWebHttpBehavior : WebHttpBehavior
    {
        public MonoWebHttpBehavior()
        {
            DefaultOutgoingResponseFormat = WebMessageFormat.Json;
        }

        protected override WebHttpDispatchOperationSelector GetOperationSelector(ServiceEndpoint endpoint)
        {
            return new LiteralFirstOperationSelector(endpoint);
        }

        protected override IDispatchMessageFormatter GetReplyDispatchFormatter(OperationDescription operationDescription, ServiceEndpoint endpoint)
        {
            var returnValue = operationDescription.Messages.Count > 1 ? operationDescription.Messages[1].Body.ReturnValue : null;
            if (returnValue == null || returnValue.Type == typeof(void))
                return base.GetReplyDispatchFormatter(operationDescription, endpoint);
            return new NewtonsoftReplyFormatter();
        }
    }

    /// <summary>
    /// Picks, among the operations of the request's method whose template matches its URL, the
    /// one with the most literal path segments.
    /// </summary>
    public class LiteralFirstOperationSelector : WebHttpDispatchOperationSelector
    {
        private readonly Uri _BaseAddress;
        private readonly List<Tuple<string, string, UriTemplate, int>> _Operations = new List<Tuple<string, string, UriTemplate, int>>();

        public LiteralFirstOperationSelector(ServiceEndpoint endpoint) : base(endpoint)
        {
            _BaseAddress = endpoint.Address.Uri;
            foreach (var operation in endpoint.Contract.Operations)
            {
                var invoke = operation.Behaviors.Find<WebInvokeAttribute>();
                if (invoke == null || invoke.UriTemplate == "*")
                    continue;
                var literals = invoke.UriTemplate.Split('?')[0].Split('/').Count(a => a.Length > 0 && !a.StartsWith("{"));
                _Operations.Add(Tuple.Create(operation.Name, invoke.Method, new UriTemplate(invoke.UriTemplate), literals));
            }
        }

        protected override string SelectOperation(ref Message message, out bool uriMatched)
        {
            var to = message.Headers.To;
            var request = message.Properties.ContainsKey(HttpRequestMessageProperty.Name) ? (HttpRequestMessageProperty)message.Properties[HttpRequestMessageProperty.Name] : null;
            var best = request == null ? null : _Operations
                .Where(a => string.Equals(a.Item2, request.Method, StringComparison.OrdinalIgnoreCase) && a.Item3.Match(_BaseAddress, to) != null)
                .OrderByDescending(a => a.Item4).FirstOrDefault();
            if (best == null && request != null && request.Method != "OPTIONS")
            {
                uriMatched = false;
                return "";
            }
            if (best == null)
                return base.SelectOperation(ref message, out uriMatched);
            message.Properties["UriTemplateMatchResults"] = best.Item3.Match(_BaseAddress, to);
            uriMatched = true;
            return best.Item1;
        }
    }

    /// <summary>
    /// Writes an operation's result as the JSON body of the reply.
    /// </summary>
    public class NewtonsoftReplyFormatter : IDispatchMessageFormatter
    {
        private const string LogCategory = "NewtonsoftReplyFormatter";

        public void DeserializeRequest(Message message, object[] parameters)
        {
            throw new NotSupportedException();
        }

        public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
        {
            // the reply carries the status and headers that the operation set
            var outgoing = WebOperationContext.Current.OutgoingResponse;
            var response = new HttpResponseMessageProperty { StatusCode = outgoing.StatusCode };
            response.Headers.Add(outgoing.Headers);
            string json;
            try
            {
                json = JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                // an exception here would end the process under Mono
                ConfigLogger.Instance.LogError(LogCategory, ex);
                response.StatusCode = HttpStatusCode.InternalServerError;
                json = JsonConvert.SerializeObject(ex.Message);
            }

            var reply = Message.CreateMessage(MessageVersion.None, null, JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(json), XmlDictionaryReaderQuotas.Max));
            reply.Properties[WebBodyFormatMessageProperty.Name] = new WebBodyFormatMessageProperty(WebContentFormat.Json);
            response.Headers[HttpResponseHeader.ContentType] = "application/json; charset=utf-8";
            response.Headers["Access-Control-Allow-Origin"] = "*";
            reply.Properties[HttpResponseMessageProperty.Name] = response;
            return reply;
        }
    }
}
