/*
 * Three-point median filter on one channel of FlightData2, identified in JSON by the filter type
 * MEDIAN.
 */
using Calvarex.ObdeNo.Common.Loading;
using Calvarex.ObdeNo.Common.Processing;
using Newtonsoft.Json;
using System;

namespace Calvarex.ObdeNo.Common.Translations.Filters
{
    public class MedianFilterDefinition : ParameterFilterDefinition
    {
        public const string FILTER_TYPE = "MEDIAN";
        private const double MINIMUM_DELTA_DEFAULT = 1.0;

        /// <summary>
        /// Null when the JSON omits minimum_delta, in which case MinimumDelta reads as 1.0.
        /// </summary>
        [JsonProperty("minimum_delta")]
        double? minimumDelta;
        [JsonIgnore]
        public double MinimumDelta
        {
            get {
                return minimumDelta ?? MINIMUM_DELTA_DEFAULT;
            }
            set {
                minimumDelta = value;
            }
        }

        public MedianFilterDefinition() : base(FILTER_TYPE) { }

        /// <summary>
        /// Slides a window of previous, middle and next samples, and replaces the middle value in
        /// the data with the median of the three only when it differs from the previous one by at
        /// least MinimumDelta. The previous slot holds the filtered value, so a replacement feeds
        /// the next comparison. The first call copies its sample into every slot, and the last
        /// sample is never in the middle, so neither end changes. Example with delta 1: for 10, 25,
        /// 11, 25 is compared with 10, and 11 is written at 25's time.
        /// </summary>
        public override void ApplyFilter(FlightData2 data, string key)
        {
            double?[] values = new double?[3];
            long?[] timestamps = new long?[3];
            data.ForEachValue(key, delegate (long timestamp, double value)
            {
                if (!values[1].HasValue)
                {
                    values[1] = value;
                    timestamps[1] = timestamp;
                }
                if (!values[0].HasValue)
                {
                    values[0] = values[1];
                    timestamps[0] = timestamps[1];
                }

                values[2] = value;
                timestamps[2] = timestamp;

                long timeToWriteTo = (long)timestamps[1];
                if (Math.Abs((double)values[1] - (double)values[0]) >= MinimumDelta)
                {
                    double?[] array = (double?[])values.Clone();
                    Array.Sort(array);
                    double medianValue = (double)array[1];
                    data.SetValue(key, timeToWriteTo, medianValue);
                    values[1] = medianValue;
                }

                values[0] = values[1];
                timestamps[0] = timestamps[1];

                values[1] = values[2];
                timestamps[1] = timestamps[2];
            });
        }
    }
}
