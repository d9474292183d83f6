/*
 * Event arguments carrying a dispatch message id and type, script statistics, an error message, a
 * stack trace and a data string.
 */
using System;

namespace RENRITIA.Library.Domain
{
    public class FailureNotificationArgs : EventArgs
    {
        public DispatchMessageType MessageType { get; set; }

        public ScriptStatistic Statistics { get; set; }

        public string ErrorMessage { get; set; }

        public string StackTrace { get; set; }

        public string Data { get; set; }

        public long DispatchMessageId { get; set; }
    }
}
