/*
 * Context handed to a script for one dispatch message. It exposes the message's name and data and
 * lets the script override the status the message ends with.
 */
using System;

namespace RENRITIA.Library.Domain
{
    [Serializable]
    public class ScriptContext : BaseContext
    {
        public ScriptContext(DispatchMessage msg)
        {
            this.Message = msg;
        }

        public string Name
        {
            // Reads as an empty string when no message is attached, and Data below does the same.
            get { if (Message == null) { return ""; } return this.Message.Name; }
        }

        public String Data
        {
            get { if (Message == null) { return ""; } return this.Message.Data; }
        }

        public DispatchMessage Message
        {
            get;
            private set;
        }

        public TimeSpan TimeToWait { get; private set; }
        public String ForcedReturnStatus { get; private set; }

        /// <summary>
        /// Asks for a retry after ts without recording errors. The overload below marks the message
        /// Redo and stores the error text, which needs a non-null Message.
        /// </summary>
        public void ReEnqueue(TimeSpan ts)
        {
            this.TimeToWait = ts;
            this.ForcedReturnStatus = StatusTypes.NotProcessed;
        }

        public void ReEnqueue(TimeSpan ts, String errors)
        {
            this.TimeToWait = ts;
            this.ForcedReturnStatus = StatusTypes.Redo;
            this.Message.Errors = errors;
        }

        public void SetPendingAcknowledgement(string telegramNo)
        {
            this.ForcedReturnStatus = StatusTypes.PendingAck;
            // A null or empty telegram number still sets the status but keeps the existing key.
            if (!string.IsNullOrEmpty(telegramNo))
            {
                this.Message.UserDefinedKey = telegramNo;
            }
        }

        public void SetReturnStatus(string s)
        {
            // Only the predefined status strings are accepted, matched case-sensitively.
            if (!StatusTypes.Valid(s ))
            {
                throw new ApplicationException("Not a predefined message status");
            }
            this.ForcedReturnStatus = s;
        }
    }
}
