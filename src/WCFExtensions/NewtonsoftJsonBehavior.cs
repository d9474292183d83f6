using System;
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
    /// Web HTTP behavior whose replies are written by Newtonsoft.Json: Mono's serializer cannot
    /// write the objects behind the operations declared object.
    /// </summary>
    public class NewtonsoftJsonBehavior : WebHttpBehavior
    {
        public NewtonsoftJsonBehavior()
        {
            DefaultOutgoingResponseFormat = WebMessageFormat.Json;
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
            var properties = OperationContext.Current.OutgoingMessageProperties;
            var response = properties.ContainsKey(HttpResponseMessageProperty.Name) ? (HttpResponseMessageProperty)properties[HttpResponseMessageProperty.Name] : new HttpResponseMessageProperty();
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
