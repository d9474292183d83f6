/*
 * Like the manager script contract, but with settable TaskScriptProperties, and Execute takes a
 * TaskContext.
 */
namespace RENRITIA.Library.Domain.Interfaces
{
    public interface IDispatchTaskScript
    {
        event LogMessageHandler LogEvent;

        TaskScriptProperties Settings { get; set; }

        void LogMessage(string logLevel, object message);

        void Execute(TaskContext ctx);
    }//end IDispatchTaskScript
}
