/*
 * Has the same members as IQueueLibrary, except that the fourth string is named
 * additionalParameters instead of userDefinedValue. Generic overloads accept typed data, and
 * Initialize receives the scripting host.
 */
namespace RENRITIA.Library.Domain.Interfaces
{
    /// <summary>
    /// queue library intended for query connections.
    /// </summary>
    public interface IScriptingQueryLibrary
    {
        void Enqueue(string queuename, string data, string messageLabel, string additionalParameters);
        void Enqueue(string queuename, string data, string messageLabel);
        void Enqueue<T>(string queuename, T data, string messageLabel, string additionalParameters);
        void Enqueue<T>(string queuename, T data, string messageLabel);
        void Trace(bool enable, string targetFolder);
        void Initialize(IScriptingManagerHost host);
    }//end IScriptingQueryLibrary
}
