/*
 * Enqueues text or typed data onto a named queue with a label and an optional user-defined value.
 * Initialize receives the scripting host, and Trace takes an on/off flag and a target folder.
 */
namespace RENRITIA.Library.Domain.Interfaces
{
    /// <summary>
    /// API for queue handling
    /// </summary>
    public interface IQueueLibrary
    {
        void Enqueue(string queuename, string data, string messageLabel, string userDefinedValue);
        void Enqueue(string queuename, string data, string messageLabel);
        void Enqueue<T>(string queuename, T data, string messageLabel);
        void Enqueue<T>(string queuename, T data, string messageLabel, string userDefinedValue);
        void Trace(bool enable, string targetFolder);
        void Initialize(IScriptingManagerHost host);
    }//end IQueueLibrary
}
