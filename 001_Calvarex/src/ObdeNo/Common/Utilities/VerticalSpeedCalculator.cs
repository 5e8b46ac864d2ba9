/*
 * Estimates vertical speed in feet per minute from timestamped altitude samples kept in a sliding
 * time window. Accumulate converts metres to feet, appends the sample, and drops samples older
 * than the window measured back from the newest timestamp. VerticalSpeedFPM averages the rates
 * between consecutive samples in insertion order.
 */
using System;
using System.Collections.Generic;

namespace Calvarex.ObdeNo.Common.Utilities
{
    public class VerticalSpeedCalculator
    {
        public enum AltitudeUnits
        {
            FEET,
            METRES,
        }

        private const int MILLISECONDS_PER_MINUTE = 60000;
        
        // (Timestamp, Displayed Pressure Altitude Value)
        private List<Tuple<long, double>> mValues = new List<Tuple<long, double>>();
        /// <summary>
        /// The window defaults to 3000 ms, and the constructor overrides it.
        /// </summary>
        private int mTimeToAccumulateMs = 3000;

        public VerticalSpeedCalculator(int averagingPeriodMs = 3000)
        {
            mTimeToAccumulateMs = averagingPeriodMs;
        }

        public void Accumulate(long timestamp, double value, AltitudeUnits units)
        {
            // Convert whatever altitude units we receive to feet so the results are well known units
            value = (units == AltitudeUnits.METRES ? value * 3.28084 : value);

            mValues.Add(new Tuple<long, double>(timestamp, value));
            // The window is measured back from the newest sample. With a 3000 ms period and a
            // newest time of 10,000, samples at 7,000 or later are kept.
            mValues.RemoveAll(t => (t.Item1 < timestamp - mTimeToAccumulateMs));
        }

        public double VerticalSpeedFPM
        {
            get
            {
                // Fewer than two samples give no pair to compare, so the result is 0.
                if(mValues.Count < 2)                           return 0;
                
                double total_speed = 0;
                for(int index = 1; index < mValues.Count; index++)
                {
                    double delta_time_milliseconds = mValues[index].Item1 - (mValues[index - 1]).Item1;
                    double delta_altitude = mValues[index].Item2 - (mValues[index - 1]).Item2;
                    // A pair with a zero or negative time gap is skipped but still counted in the
                    // divisor below. For example, (0,100), (1000,110), (2000,130) gives rates of
                    // 600 and 1200 fpm, which average to 900.
                    if(delta_time_milliseconds <= 0)
                        continue;

                    total_speed += (delta_altitude / delta_time_milliseconds) * MILLISECONDS_PER_MINUTE;
                }
                return total_speed / (mValues.Count - 1);
            }
        }

        /// <summary>
        /// Time weighted sum of values, biased towards the "Latest" values.
        /// </summary>
        /// <param name="startTime"></param>
        /// <returns></returns>
        private double WeightedAverage(long startTime, List<Tuple<long, double>> values)
        {
            // Each value is weighted by the time since the previous point, then the sum is divided
            // by the span and by the count. For example, with start 0 and points (10,2) and
            // (30,4), the sum is 10×2 + 20×4 = 100, and 100 / 30 / 2 ≈ 1.67.
            double val = 0;
            long prevTime = startTime;
            foreach(Tuple<long, double> t in values)
            {
                val += (t.Item1 - prevTime) * t.Item2;
                prevTime = t.Item1;
            }

            // Normalize the weighting and account for sum of values.
            return val / (prevTime - startTime) / values.Count;
        }
    }
}
