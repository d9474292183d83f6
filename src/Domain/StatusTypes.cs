/*
 * The fixed set of message status strings, with a check that a string is one of them.
 * ScriptContext.SetReturnStatus runs that check before accepting a status chosen by a script.
 */
namespace RENRITIA.Library.Domain
{
    public static class StatusTypes
    {
        public const string Complete = "Complete";
        public const string CompleteAck = "CompleteAck";
        public const string Processing = "Processing";
        public const string Executing = "Executing";
        public const string NotProcessed = "NotProcessed";
        public const string PendingAck = "PendingAck";
        public const string Failed = "Failed";
        public const string FailedAck = "FailedAck";
        public const string Cancelled = "Cancelled";
        public const string Expired = "Expired";
        public const string Aborted = "Aborted";
        public const string Blocking = "Blocking";
        public const string Delete = "Delete";
        public const string Redo = "Redo";
        public const string RedoBlocking = "RedoBlocking";

        /// <summary>
        /// Accepts exactly the fifteen constants above with ordinal, case-sensitive comparison, so
        /// "complete" or null returns false. A new constant must also be added here, or
        /// SetReturnStatus will reject it.
        /// </summary>
        internal static bool Valid(string s)
        {
            if (s == Complete) { return true; }
            if (s == CompleteAck) { return true; }
            if (s == Processing) { return true; }
            if (s == Executing) { return true; }
            if (s == NotProcessed) { return true; }
            if (s == PendingAck) { return true; }
            if (s == Failed) { return true; }
            if (s == Cancelled) { return true; }
            if (s == Expired) { return true; }
            if (s == Delete) { return true; }
            if (s == FailedAck) { return true; }
            if (s == Blocking) { return true; }
            if (s == Aborted){return true;}
            if (s == Redo) { return true; }
            if (s == RedoBlocking) { return true; }
            return false;
        }
    }
}
