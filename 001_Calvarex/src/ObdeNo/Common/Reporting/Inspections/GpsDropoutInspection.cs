/*
 * Finds GPS dropouts as a fall in GPS_SPD of more than 50 between consecutive samples. It then
 * skips samples while speed stays more than 10 below the speed before the fall, and reports a
 * GPS_DROPOUT whose start and end times are read from GPS_ALT at the same indices. The FlightData2
 * overload copies both channels into a FlightData and reuses the list-based check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calvarex.ObdeNo.Common.Logging;
using Calvarex.ObdeNo.Common.Output;
using Calvarex.ObdeNo.Common.Processing;

namespace Calvarex.ObdeNo.Common.Reporting.Inspections
{
    public class GpsDropoutInspection : Inspection
    {
        const double MaxSpeedChangePerSecond = 50.0;
        const double RecoverLevel            = 10.0;

        public override void InspectData(FlightData data)
        {
            if(!data.Data.ContainsKey("GPS_SPD"))
            {
                return;
            }

            double? lastValue = null;
            // Stays zero until a previous sample exists, so the first sample can never trigger.
            double diff = 0;

            for (int index = 0; index < data.Data["GPS_SPD"].Count; index++ )
            {
                var currVal = data.Data["GPS_SPD"][index];
                if(lastValue != null)
                {
                    diff = currVal.value - (double)lastValue;
                }
                // Example: a previous speed of 120 and a current speed of 60 give -60 and trigger
                // a report; the loop then advances while speed is under 110, so samples 60, 65,
                // 115 stop it at 115. The outer increment then steps past that sample, and
                // lastValue becomes the first dropped value, 60.
                if (diff < -1 * MaxSpeedChangePerSecond)
                {
                    // Have a sharp drop in speed, keep looping until speed between y and y - 10.
                    Logger.Warn("GPS dropout in log file at timestamp: {0}, removing data.", data.Data["GPS_SPD"][index].timestamp);
                    var dropStart = index;
                    while(index < data.Data["GPS_SPD"].Count && data.Data["GPS_SPD"][index].value 
                        < (lastValue ?? 0) - RecoverLevel)
                    {
                        index++;
                    }

                    ReportDropout(data, dropStart, index);
                }
                lastValue = currVal.value;
            }
        }

        /// <summary>
        /// FlightData2 version: runs the check above over the GPS speed and altitude samples of
        /// the data given.
        /// </summary>
        public override void InspectData(FlightData2 data)
        {
            FlightData samples = new FlightData();
            foreach (string key in new[] { "GPS_SPD", "GPS_ALT" })
            {
                samples.Data[key] = new List<DataPair>();
                data.ForEachValue(key, delegate (long timestamp, double value)
                {
                    samples.Data[key].Add(new DataPair(timestamp, value));
                });
            }
            InspectData(samples);
        }

        private void ReportDropout(FlightData data, int startIndex, int endIndex)
        {
            // Assumes GPS_ALT has a sample at each GPS_SPD index. Only the end is clamped, which
            // covers a speed that never recovers, where the end equals the count.
            if(endIndex >= data.Data["GPS_ALT"].Count)
            {
                endIndex = data.Data["GPS_ALT"].Count - 1;
            }
            long startTime = data.Data["GPS_ALT"][startIndex].timestamp;
            long endTime = data.Data["GPS_ALT"][endIndex].timestamp;

            OnReportQualityIssue(new QualityIssue(QualityIssue.QualityIssueTypes.GPS_DROPOUT,
                "GPS dropout for " + (endTime - startTime) + "ms.",
                new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc)
                .AddMilliseconds(startTime)));
        }
    }
}
