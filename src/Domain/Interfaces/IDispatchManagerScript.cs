/*
 * Script contract with a void Execute over a ScriptContext, plus LogMessage and LogEvent.
 */
namespace RENRITIA.Library.Domain.Interfaces
{
    public interface IDispatchManagerScript
    {
        event LogMessageHandler LogEvent;

        void LogMessage(string logLevel, object message);

        void Execute(ScriptContext Ctx);
    }//end IDispatchManagerScript
}
