/*
 * Counts IONStartLog entries in a log list and reports NO_START_LOG when there are none, or
 * MULTIPLE_START_LOGS when there is more than one. Either issue is stamped with the first entry's
 * time_tMs, read as milliseconds since the UTC epoch.
 */
using System;
using System.Collections.Generic;
using Calvarex.ObdeNo.Common.Helper;

namespace Calvarex.ObdeNo.Common.Reporting.Inspections
{
    public class StartLogsInspection : Inspection
    {
        private const double Threshold = 8.0;

        public override void InspectLogs(List<ION100Log> logs)
        {
            var startLogs = 0;
            // The first entry's time stamps every issue reported here; an empty list uses the
            // epoch.
            var firstTimeStamp = logs.Count > 0 ? logs[0].time_tMs : 0;

            foreach (var log in logs)
            {
                if (log is IONStartLog)
                {
                    startLogs++;
                }
            }

            // An empty list counts zero start logs, so it reports a missing start log.
            if (startLogs == 0) OnReportQualityIssue(new QualityIssue(QualityIssue.QualityIssueTypes.NO_START_LOG,
                "No Start Log found.", new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(firstTimeStamp)));
            // For example, three start logs give the message "... 3 start logs total." A single
            // start log reports nothing.
            if (startLogs > 1) OnReportQualityIssue(new QualityIssue(QualityIssue.QualityIssueTypes.MULTIPLE_START_LOGS,
                "More than one Start Log found, " + startLogs + " start logs total.", new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(firstTimeStamp)));
        }
    }
}
