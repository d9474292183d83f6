/*
 * Groups a queue of dispatch messages, a queue of script log entries and a table of collector
 * statistics. The constructor creates all three empty, so none is null unless a caller assigns
 * null.
 */
using RENRITIA.Library.Collections.Threaded;
using System.Collections.Generic;

namespace RENRITIA.Library.Domain
{
    public class DispatchMessageContext
    {
        public DispatchMessageContext()
        {
            Queue = new TQueue<DispatchMessage>();
            LoggingQueue = new TQueue<ScriptLogMessageArgs>();
            DataCollectorStats = new TDictionary<string, object>();
        }

        public TQueue<DispatchMessage> Queue { get; set; }

        public TQueue<ScriptLogMessageArgs> LoggingQueue { get; set; }

        public TDictionary<string, object> DataCollectorStats { get; set;}
    }
}
