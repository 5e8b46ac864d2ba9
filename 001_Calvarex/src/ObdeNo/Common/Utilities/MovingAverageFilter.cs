using System;
using System.Collections.Generic;
using System.Linq;

namespace Calvarex.ObdeNo.Common.Utilities
{
    /// <summary>
    /// Keeps samples within the given window of the newest timestamp and averages them without
    /// weighting.
    /// </summary>
    public class MovingAverageFilter
    {
        // Time in milliseconds to use when accumulating values
        private int mTimeToAccumulateMS;

        // (Timestamp, Value)
        private List<Tuple<long, double>> mValues = new List<Tuple<long, double>>();

        public MovingAverageFilter(int timeToAccumulateMS)
        {
            mTimeToAccumulateMS = timeToAccumulateMS;
        }

        public void Accumulate(long timestamp, double value)
        {
            mValues.Add(new Tuple<long, double>(timestamp, value));
            // The window is relative to the newest sample; an older timestamp arriving late trims
            // nothing newer.
            mValues.RemoveAll(t => (t.Item1 < timestamp - mTimeToAccumulateMS));
        }

        public double AveragedValue
        {
            get
            {
                // With no samples this returns 0, not NaN.
                if(mValues.Count < 1)                           return 0;
                // Item1 is time, Item2 is the value
                double val = 0;
                foreach(Tuple<long, double> v in mValues)
                {
                    val += v.Item2;
                }
                return val / mValues.Count;
            }
        }

        /// <summary>
        /// Time weighted sum of values, biased towards the "Latest" values.
        /// </summary>
        /// <param name="startTime"></param>
        /// <returns></returns>
        private double WeightedAverage(long startTime, List<Tuple<long, double>> values)
        {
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
