/*
 * Pairs a message type with one message for a script run.
 */
namespace RENRITIA.Library.Domain
{
    public class ScriptExecutionArgs
    {
        public DispatchMessageType MessageType { get; set; }
        public DispatchMessage Message { get; set; }
    }
}
