/*
 * Endpoint script contract whose Execute, unlike the other script interfaces, returns an object
 * built from an EndpointContext.
 */
namespace RENRITIA.Library.Domain.Interfaces
{
    public interface IEndpointScript
    {
        event LogMessageHandler LogEvent;

        void LogMessage(string logLevel, object message);

        object Execute(EndpointContext Ctx);
    }//end IEndpointScript
}
