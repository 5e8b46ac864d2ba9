/*
 * Counts log entries stamped more than one hour before the first entry, and reports them as one
 * TIME_TRAVEL issue. The issue is stamped with the last entry seen before the first such jump.
 */
using System;
using System.Collections.Generic;
using Calvarex.ObdeNo.Common.Helper;

namespace Calvarex.ObdeNo.Common.Reporting.Inspections
{
    public class TimeTravelInspection : Inspection
    {
        /// <summary>
        /// One hour is 3,600,000 ms.
        /// </summary>
        private const int MIN_TIME_TRAVELLED = 1000 * 3600;  // Millseconds

        public override void InspectLogs(List<ION100Log> logs)
        {
            var firstTime = logs.Count > 0 ? logs[0].time_tMs : 0;
            var explicitTimestamp = firstTime;
            var count = 0;

            foreach (var log in logs)
            {
                // Entries are compared with the first entry, not with the previous one. With a
                // first time of 10,000,000, an entry at 6,000,000 counts, but one at 6,500,000
                // does not.
                if (log.time_tMs < (firstTime - MIN_TIME_TRAVELLED))
                {
                    count++;
                }

                // Once count reaches 1, this stops updating before the jumped entry is recorded,
                // so the timestamp stays at the entry just before the first jump.
                if (count == 0) explicitTimestamp = log.time_tMs;
            }

            if (count > 0) OnReportQualityIssue(new QualityIssue(QualityIssue.QualityIssueTypes.TIME_TRAVEL,
                count + " log entries jumped back in time by more than one hour.", new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(explicitTimestamp)));
        }
    }
}
