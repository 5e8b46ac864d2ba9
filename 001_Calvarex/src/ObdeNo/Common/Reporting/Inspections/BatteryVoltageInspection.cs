/*
 * Raises a LOW_VOLTAGE issue when OBDENO_BATTERY_VOLTAGE falls below 8 V. The issue carries the
 * lowest value seen and is stamped with the time of the first sample under 8 V, taken as
 * milliseconds since the Unix epoch. The FlightData overload scans the list directly and reports
 * on every call that finds a low value. The FlightData2 overload walks the same channel through
 * ForEachValue and reports at most once per instance.
 */
using System;
using Calvarex.ObdeNo.Common.Logging;
using Calvarex.ObdeNo.Common.Output;
using Calvarex.ObdeNo.Common.Processing;

namespace Calvarex.ObdeNo.Common.Reporting.Inspections
{
    public class BatteryVoltageInspection : Inspection
    {
        const double Threshold = 8.0;
        /// <summary>
        /// Set only by the FlightData2 overload; once it is true, that overload returns at once on
        /// every later call to this instance.
        /// </summary>
        private bool mReported = false;
        public override void InspectData(FlightData data)
        {
            if(!data.Data.ContainsKey("OBDENO_BATTERY_VOLTAGE"))
            {
                return;
            }

            // Starts above the threshold, so only a real sample under 8 V can trigger a report.
            // Example: 12.1, 7.5 and 6.9 at 100, 200 and 300 ms give a minimum of 6.9 and a drop
            // time of 200.
            double minValue = 28;
            long dropTime = 0;
            for(int i = 0; i < data.Data["OBDENO_BATTERY_VOLTAGE"].Count; i++ )
            {
                DataPair pair = data.Data["OBDENO_BATTERY_VOLTAGE"][i];
                if (pair.value < minValue)
                {
                    minValue = pair.value;
                }

                if(dropTime == 0 && pair.value < Threshold)
                {
                    dropTime = pair.timestamp;
                }
            }

            if(minValue < Threshold)
            {
                OnReportQualityIssue(new QualityIssue(QualityIssue.QualityIssueTypes.LOW_VOLTAGE,
                    "Battery voltage went below " + Threshold + "V, minimum value was " + minValue + "V.",
                    new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc)
                    .AddMilliseconds(dropTime)));
            }
        }

        public override void InspectData(FlightData2 data)
        {
            if (mReported)
                return;

            double minValue = 28;
            long dropTime = 0;

            data.ForEachValue("OBDENO_BATTERY_VOLTAGE", delegate (long timestamp, double value) 
            {
                if (value < minValue)
                {
                    minValue = value;
                }

                if (dropTime == 0 && value < Threshold)
                {
                    dropTime = timestamp;
                }
            });


            if (minValue < Threshold)
            {
                mReported = true;
                OnReportQualityIssue(new QualityIssue(QualityIssue.QualityIssueTypes.LOW_VOLTAGE,
                    "Battery voltage went below " + Threshold + "V, minimum value was " + minValue + "V.",
                    new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc)
                    .AddMilliseconds(dropTime)));
            }
        }
    }
}
