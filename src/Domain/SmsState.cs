/*
 * Keeps a list of request times and derives rolling counts for the last minute, hour and day from
 * it. Each counter first trims entries older than one day, then counts the entries inside its own
 * window. IsAtLimitCheck compares those counts with the ScriptingSMSLibrary maxima.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RENRITIA.Library.Domain
{
    public class SmsState
    {
        public SmsState()
        {
            RequestHistory = new List<DateTime>();
        }

        private void PurgeList()
        {
            var lastDay = DateTime.UtcNow.AddDays(-1);
            // The list is rebuilt only when at least one entry has expired; entries exactly one
            // day old count as expired.
            if (RequestHistory.Count(a => a <= lastDay) > 0)
            {
                RequestHistory = RequestHistory.Where(a => a > lastDay).ToList();
            }
        }

        public long MinuteCounter
        {
            get
            {
                PurgeList();
                var tmStart = DateTime.UtcNow.AddMinutes(-1);
                var tmEnd = DateTime.UtcNow;
                // Windows are measured from UtcNow, so stored times must be UTC, and times later
                // than now are not counted.
                return RequestHistory.Count(a => a >= tmStart && a <= tmEnd);
            }
        }

        public long HourCounter
        {
            get
            {
                PurgeList();
                var tmEnd = DateTime.UtcNow;
                var tmStart = tmEnd.AddHours(-1);
                return RequestHistory.Count(a => a >= tmStart && a <= tmEnd);
            }
        }

        public long DayCounter
        {
            get
            {
                PurgeList();
                var tmEnd = DateTime.UtcNow;
                var tmStart = tmEnd.AddDays(-1);
                return RequestHistory.Count(a => a >= tmStart && a <= tmEnd);
            }
        }

        public List<DateTime> RequestHistory { get; set; }

        /// <summary>
        /// Checks minute, then hour, then day, and stops at the first count that reaches its
        /// maximum; with a per-minute maximum of 3 and 3 requests in the last minute, it returns
        /// true without reading the hour count.
        /// </summary>
        internal bool IsAtLimitCheck()
        {
            // Maintain counters
            var isAtLimit = MinuteCounter >= ScriptingSMSLibrary.MaxMessagesPerMinute;
            if (isAtLimit)
                return true;

            isAtLimit = HourCounter >= ScriptingSMSLibrary.MaxMessagePerHour;
            if (isAtLimit)
                return true;

            isAtLimit = DayCounter >= ScriptingSMSLibrary.MaxMessagesPerDay;
            if (isAtLimit)
                return true;

            return false;
        }
    }
}
