/*
 * Walks the logs in order and treats each Attitude or Magnetometer entry whose IsDropout is true
 * as a toggle. The first such entry opens a dropout and raises IMU_DROPOUT at its time_tMs, the
 * next closes it silently, and so on. Other log types are ignored.
 */
using System;
using System.Collections.Generic;
using Calvarex.ObdeNo.Common.Logging;
using Calvarex.ObdeNo.Common.Output;
using Calvarex.ObdeNo.Common.Processing;

namespace Calvarex.ObdeNo.Common.Reporting.Inspections
{
    public class IMUDropoutInspection : Inspection
    {
        const double MaxSpeedChangePerSecond = 50.0;
        const double RecoverLevel = 10.0;

        public override void InspectLogs(List<ION100Log> logs)
        {
            bool dropping = false;

            foreach (var log in logs)
            {
                var att = log as Attitude;
                var mag = log as Magnetometer;
                // Example: dropout flags at entries 2, 5 and 7 raise issues at 2 and 7 only.
                if ((mag?.IsDropout() ?? false) || (att?.IsDropout() ?? false))
                {
                    if (!dropping)
                    {
                        ReportDropout(log);
                    }
                    dropping = !dropping;
                }
            }
        }

        private void ReportDropout(ION100Log log)
        {
            OnReportQualityIssue(new QualityIssue(QualityIssue.QualityIssueTypes.IMU_DROPOUT,
                "IMU dropout",
                new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc)
                .AddMilliseconds(log.time_tMs)));
        }
    }
}
