using System;

namespace RENRITIA.Library.Domain.Interfaces
{
    /// <summary>
    /// an interface used by script developers and not intended to be implemented by
    /// a class outside of this library
    /// </summary>
    public interface IScriptingManagerHost
    {
        bool IsSystemReady();

        bool ScriptExists(string name);

        object ExecuteScript(string name, string context, object arguments);

        /// <summary>
        /// args defaults to an empty string, not null, when omitted. CreateMessage below shares
        /// this signature.
        /// </summary>
        void SendMessage(string source, string name, string message, string args = "");

        void CreateMessage(string source, string name, string message, string args = "");

        void LogMessage(ScriptLogMessageArgs msg);

        void CreateTransactionEntry(TransactionEntry entry);

        void SetInformationStatistics(string key, Object stats);

        /// <summary>
        /// This returns a bool, while SendSMS takes the same FailureEvent and returns nothing.
        /// </summary>
        bool SendEmail(FailureEvent args);
        
        void SendSMS(FailureEvent fe);
    }//end IScriptingManagerHost

}
