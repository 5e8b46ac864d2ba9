/*
 * Raises GPS_ALT_DROP whenever GPS_ALT falls by 300 or more between two consecutive samples, once
 * per such step, stamped with the lower sample's time; only FlightData2 input is checked.
 */
using System;
using System.Linq;
using Calvarex.ObdeNo.Common.Logging;
using Calvarex.ObdeNo.Common.Output;
using Calvarex.ObdeNo.Common.Processing;

namespace Calvarex.ObdeNo.Common.Reporting.Inspections
{
    public class GpsAltitudeDropInspection : Inspection
    {
        const double CHANGE_THRESHOLD = 300;

        public override void InspectData(FlightData2 data)
        {
            double? lastValue = null;

            data.ForEachValue("GPS_ALT", delegate (long timestamp, double value)
            {
                if (lastValue != null)
                {
                    // lastValue is never null here. For example, 1200 then 850 gives a change of
                    // 350 and a report, while a rise gives a negative change.
                    var change = (lastValue ?? 0) - value;
                    if(change >= CHANGE_THRESHOLD)
                    {
                        OnReportQualityIssue(new QualityIssue(QualityIssue.QualityIssueTypes.GPS_ALT_DROP,
                        "GPS altitude dropped from " + lastValue + " to 0 in one log.",
                            new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc)
                            .AddMilliseconds(timestamp)));
                    }
                }

                lastValue = value;
            });

        }
    }
}
