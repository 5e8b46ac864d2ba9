/*
 * Thins a per-key stream of numeric samples, passing to the callback only values that start or end
 * a run of unchanged readings, or that differ from the last value passed on. Each value is held
 * back one call. AddIfRequired first decides whether the held value goes out, then replaces it
 * with the new one. AddLast must be called at the end to flush every key's held value.
 */
using System;
using System.Collections.Generic;

namespace Calvarex.ObdeNo.Common.Output
{
    class DuplicateChecker
    {
        public delegate void AddCallbackDelegate(string key, double value, long timestamp, int? significant_figures = null);
        private Dictionary<string, double> mPrevious = new Dictionary<string, double>();
        /// <summary>
        /// Held value per key, not yet passed on; mTimestamps keeps its timestamp and mLastAdded
        /// keeps the last value passed on.
        /// </summary>
        private Dictionary<string, double> mCurrent = new Dictionary<string, double>();
        private Dictionary<string, double> mPrecision = new Dictionary<string, double>();
        private Dictionary<string, double> mLastAdded = new Dictionary<string, double>();
        private Dictionary<string, long> mTimestamps = new Dictionary<string, long>();
        private AddCallbackDelegate mAddCallback;
        private bool mEnabled;

        public DuplicateChecker(AddCallbackDelegate addcallback, bool enabled)
        {
            mAddCallback = addcallback;
            mEnabled = enabled;
            return;
        }

        public void SetPrecision(string key, double precision)
        {
            mPrecision[key] = precision;
        }

        /// <summary>
        /// With default precision, values 1, 1, 1, 2 at t1..t4 emit 1@t1 (no previous yet) and 1@t3
        /// (differs from next). They skip 1@t2 and leave 2@t4 for AddLast.
        /// </summary>
        public void AddIfRequired(string key, double next_value, long timestamp)
        {
            if (ShouldAdd(key, next_value))
            {
                mAddCallback(key, mCurrent[key], mTimestamps[key]);
                mLastAdded[key] = mCurrent[key];
            }

            if (mCurrent.ContainsKey(key))
            {
                mPrevious[key] = mCurrent[key];
            }

            mCurrent[key] = next_value;
            mTimestamps[key] = timestamp;
        }

        public void AddLast()
        {
            foreach (string key in mCurrent.Keys)
            {
                mAddCallback(key, mCurrent[key], mTimestamps[key]);
            }
        }

        private bool ShouldAdd(string key, double next_value)
        {
            if (!mEnabled)
            {
                // When disabled, every held value goes out once a newer one arrives.
                return mCurrent.ContainsKey(key);
            }

            bool should_add = false;

            // With no precision set the tolerance is double.Epsilon, so values match only when
            // their difference is exactly zero.
            double precision = double.Epsilon;
            if (!mPrecision.TryGetValue(key, out precision))
                precision = double.Epsilon;

            if (mCurrent.ContainsKey(key) && mPrevious.ContainsKey(key))
            {
                if (!DoubleCompare(mCurrent[key], mPrevious[key], precision) || !DoubleCompare(mCurrent[key], next_value, precision))
                {
                    should_add = true;
                }
            }

            double last_added_value = 0;
            if (mCurrent.ContainsKey(key) && mLastAdded.TryGetValue(key, out last_added_value) && !DoubleCompare(mCurrent[key], last_added_value, precision))
            {
                should_add = true;
            }

            // The second value for a key always sends the first one, which has no previous value.
            if (mCurrent.ContainsKey(key) && !mPrevious.ContainsKey(key))
                should_add = true;

            return should_add;
        }

        private bool DoubleCompare(double a, double b, double error)
        {
            return Math.Abs(a - b) < error;
        }
    }
}
