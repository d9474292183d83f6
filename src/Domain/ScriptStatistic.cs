/*
 * Running counters and timestamps for one named script.
 */
using System;

namespace RENRITIA.Library.Domain
{
    public class ScriptStatistic
    {
        public ScriptStatistic()
        {

        }
        public ScriptStatistic(string name) { Name = name; }

        public string Name { get; set; }
        public long ExecutionCount { get; set; }
        public long FailureCount { get; set; }
        public long ExecutionTime { get; set; }
        public DateTime FailureTime { get; set; }
        public DateTime LastExecutionTime { get; set; }
        public DateTime LastSuccessfulExecutionTime { get; set; }
        public string LastErrorString { get; set; }
        public string State { get; set; }
        public DateTime NextExecutionTime { get; set; }

        /// <summary>
        /// Clears the state and both counters but keeps ExecutionTime, every timestamp and the last
        /// error text, so a reset statistic still shows when it last ran or failed.
        /// </summary>
        public void Reset()
        {
            this.State = "";
            this.ExecutionCount = 0;
            this.FailureCount = 0;
        }
    }
}
