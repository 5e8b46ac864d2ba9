/*
 * Stores decoded flight data as timing groups. Each group keeps a sorted list of millisecond
 * offsets from its base time and, for each parameter key, a value list parallel to it. FlightData2
 * routes values into groups by name and keeps a key-to-group lookup for reads. It also holds ARINC
 * 717 frames keyed by timestamp and can merge every group onto one fixed-rate grid. Values are
 * accepted only inside the StartTime to EndTime window, so those bounds must be set before adding;
 * reads between stored offsets interpolate linearly.
 */
using Calvarex.ObdeNo.Common.Translations;
using System;
using System.Collections.Generic;
using System.Linq;
using static Calvarex.ObdeNo.Common.Processing.FlightData2;

namespace Calvarex.ObdeNo.Common.Processing
{
    public class FlightData2
    {
        /// <summary>
        /// The base time for every group created here; each group stores its offsets relative to
        /// this value as int.
        /// </summary>
        public long BaseTime;
        public long StartTime;
        public long EndTime;
        long mExternalStartTime;

        public long ExternalStartTime
        {
            get { return mExternalStartTime; }
            set { mExternalStartTime = value; }
        }
        public long ExternalEndTime { get; set; }

        List<ION100Log> mLogs;
        public List<ION100Log> Logs { get { return mLogs; } set { mLogs = value; } }
        public List<TimingGroup> DataGroups = new List<TimingGroup>();
        public List<DataProblem> DataProblems = new List<DataProblem>();
        Dictionary<string, TimingGroup> mTimingGroupLookupByName = new Dictionary<string, TimingGroup>();
        Dictionary<string, TimingGroup> mTimingGroupLookupByKey = new Dictionary<string, TimingGroup>();

        private Dictionary<long, Arinc717Frame> mFrames = new Dictionary<long, Arinc717Frame>();

        // Call this after ALL data is loaded into the flight data struct.
        // ResampleAll will guarantee every sample has the same timestamps
        public void ResampleAll(int rateHz)
        {
            // The merged group uses BaseTime, but its values and grid span ExternalStartTime to
            // ExternalEndTime. A key held by two groups makes Values.Add throw. Afterwards, the
            // name and key lookups still refer to the replaced groups.
            TimingGroup tg = new TimingGroup(BaseTime);
            UpdateTimeBounds();
            foreach (var kvp in DataGroups)
            {
                foreach (var kvp2 in kvp.Values)
                {
                    tg.Values.Add(kvp2.Key, kvp.Resample(kvp2.Key, rateHz, ExternalStartTime, ExternalEndTime));
                }
            }

            tg.Timestamps = tg.GetTimestamps(rateHz, ExternalStartTime, ExternalEndTime);

            DataGroups.Clear();
            DataGroups.Add(tg);
        }

        void UpdateTimeBounds()
        {
            // This keeps the latest last timestamp (EndTime) and the earliest first one
            // (StartTime). An empty group throws on its Timestamps index.
            long latestLastTimestamp = 0;
            // With no groups, EndTime ends at 0 and StartTime at long.MaxValue.
            long earliestFirstTimestamp = long.MaxValue;
            foreach (var kvp in DataGroups)
            {
                if (latestLastTimestamp < kvp.BaseTime + kvp.Timestamps[kvp.Timestamps.Count - 1])
                    latestLastTimestamp = kvp.BaseTime + kvp.Timestamps[kvp.Timestamps.Count - 1];
                if (earliestFirstTimestamp > kvp.BaseTime + kvp.Timestamps[0])
                    earliestFirstTimestamp = kvp.BaseTime + kvp.Timestamps[0];
            }

            EndTime = latestLastTimestamp;
            StartTime = earliestFirstTimestamp;
        }

        /// <summary>
        /// Returns null for an unknown key; otherwise the grid runs from BaseTime to the EndTime
        /// just recomputed from all groups.
        /// </summary>
        public List<double?> Resample(string key, int rateHz)
        {
            if (!mTimingGroupLookupByKey.ContainsKey(key))
                return null;

            UpdateTimeBounds();
            return mTimingGroupLookupByKey[key].Resample(key, rateHz, BaseTime, EndTime);
        }

        public double? GetInterpolatedValue(string key, long timestamp)
        {
            if (!mTimingGroupLookupByKey.ContainsKey(key))
                return null;
            return mTimingGroupLookupByKey[key].GetInterpolatedValue(key, timestamp);
        }

        public bool TimestampInBounds(long timestamp)
        {
            // Half-open window: a timestamp equal to EndTime is out of bounds.
            return timestamp >= StartTime && timestamp < EndTime;
        }

        public TimingGroup GetTimingGroupByKey(string key)
        {
            TimingGroup tg = null;
            mTimingGroupLookupByKey.TryGetValue(key, out tg);
            return tg;
        }

        public TimingGroup GetTimingGroup(string tgName)
        {
            if (mTimingGroupLookupByName.ContainsKey(tgName))
                return mTimingGroupLookupByName[tgName];

            return null;
        }

        /// <summary>
        /// Values outside the window are dropped silently; while StartTime and EndTime are both 0,
        /// every value is dropped. A new name creates a group, and a key is tied to the first group
        /// that accepts a value for it.
        /// </summary>
        public void AddValue(string tgName, string key, long timestamp, double? value)
        {
            if (!TimestampInBounds(timestamp))
                return;
            if (!mTimingGroupLookupByName.ContainsKey(tgName))
            {
                mTimingGroupLookupByName.Add(tgName, new TimingGroup(BaseTime));
                DataGroups.Add(mTimingGroupLookupByName[tgName]);
            }

            if (mTimingGroupLookupByName[tgName].AddValue(key, timestamp, value))
            {
                if (!mTimingGroupLookupByKey.ContainsKey(key))
                    mTimingGroupLookupByKey.Add(key, mTimingGroupLookupByName[tgName]);
            }
        }

        public void SetValue(string key, long timestamp, double? value)
        {
            // Skips the window check; the key must already be known, because an unknown key yields
            // a null group.
            GetTimingGroupByKey(key).AddValue(key, timestamp, value);
        }

        public delegate double ValueMapper(double value);
        /// <summary>
        /// Replaces non-null values in place; nulls stay null.
        /// </summary>
        public void MapValues(string key, ValueMapper mapper)
        {
            if (!mTimingGroupLookupByKey.ContainsKey(key))
                return;
            var values = mTimingGroupLookupByKey[key].Values[key];

            for (int i = 0; i < values.Count; i++)
            {
                if (values[i] != null)
                    values[i] = mapper((double)values[i]);
            }
        }

        public delegate void SampleIterator(long timestamp, double value);
        /// <summary>
        /// Passes absolute times (the group's base time plus each offset) and skips nulls.
        /// </summary>
        public void ForEachValue(string key, SampleIterator iterator)
        {
            if (!mTimingGroupLookupByKey.ContainsKey(key))
                return;
            var values = mTimingGroupLookupByKey[key].Values[key];

            for (int i = 0; i < values.Count; i++)
            {
                if(values[i] != null)
                    iterator(mTimingGroupLookupByKey[key].BaseTime + mTimingGroupLookupByKey[key].Timestamps[i], (double)values[i]);
            }
        }

        internal Arinc717Frame GetArinc717Frame(long timestamp)
        {
            if (!mFrames.ContainsKey(timestamp))
                return null;
            return mFrames[timestamp];
        }

        public Dictionary<long, Arinc717Frame> Arinc717Frames
        {
            get
            {
                return mFrames;
            }
        }

        internal void SetArinc717Frames(List<Arinc717Frame> frames)
        {
            // A new dictionary is assigned, so a dictionary read earlier through Arinc717Frames no
            // longer reflects the stored frames.
            mFrames = new Dictionary<long, Arinc717Frame>();
            foreach (var frame in frames)
            {
                AddArinc717Frame(frame);
            }
        }

        internal void AddArinc717Frame(Arinc717Frame frame)
        {
            // Among frames that share a timestamp, the first one is kept.
            if (!mFrames.ContainsKey(frame.Timestamp))
            {
                mFrames.Add(frame.Timestamp, frame);
            }
        }
    }

    public class TimingGroup
    {
        /// <summary>
        /// Offsets in ms from the base time, strictly increasing because GetTimestampIndex only
        /// appends past the last one. A value list can be shorter than this list until
        /// GetValuesList pads it with nulls.
        /// </summary>
        public List<int> Timestamps = new List<int>();
        public Dictionary<string, List<double?>> Values = new Dictionary<string, List<double?>>();
        long mBaseTime;
        public int? SampleRate;
        const bool mExtrapolate = false;

        public TimingGroup(long baseTime)
        {
            mBaseTime = baseTime;
        }

        public long BaseTime { get { return mBaseTime; } }
        public long EndTime { get { return mBaseTime + (Timestamps.Count > 0 ? Timestamps[Timestamps.Count - 1] : 0);} }
        /// <summary>
        /// Returns the index of an existing offset, or appends an offset that lies past the last
        /// one; an earlier offset that is not present returns -1. With offsets 0 and 100, 150 is
        /// appended at index 2 and 50 is rejected.
        /// </summary>
        public int GetTimestampIndex(long timestamp)
        {
            int relativeTimestamp = (int)(timestamp - mBaseTime);
            int index = Timestamps.BinarySearch(relativeTimestamp);
            if (index >= 0)
                return index;
            if (Timestamps.Count >= 1)
                if (Timestamps[Timestamps.Count - 1] > relativeTimestamp)
                    return -1;
            Timestamps.Add(relativeTimestamp);
            return Timestamps.Count - 1;
        }

        private List<double?> GetValuesList(string key)
        {
            List<double?> valueList;
            Values.TryGetValue(key, out valueList);
            if (valueList == null)
            {
                valueList = new List<double?>();
                Values.Add(key, valueList);
            }
            if (valueList.Count < Timestamps.Count)
            {
                for (int i = valueList.Count; i < Timestamps.Count; ++i)
                {
                    valueList.Add(null);
                }
            }
            
            return valueList;
        }

        /// <summary>
        /// Returns false when the timestamp is rejected; other keys' lists are not lengthened until
        /// GetValuesList next reads them.
        /// </summary>
        public bool AddValue(string key, long timestamp, double? value)
        {
            int timestampIndex = GetTimestampIndex(timestamp);
            if (timestampIndex != -1)
                GetValuesList(key)[timestampIndex] = value;
            return timestampIndex != -1;
        }

        /// <summary>
        /// Values are resampled before Timestamps is replaced because Resample reads the old
        /// offsets, and ToList takes a snapshot so entries can be reassigned inside the loop. Grid
        /// offsets come back relative to the first old offset, so adding it makes them relative to
        /// the base again.
        /// </summary>
        public void ResampleAll(int rateHz)
        {
            foreach (var kvp in Values.ToList())
            {
                Values[kvp.Key] = Resample(kvp.Key, rateHz);
            }
            var first = Timestamps[0];
            Timestamps = GetTimestamps(rateHz, BaseTime + first, BaseTime + Timestamps[Timestamps.Count - 1]).Select(t => t + first).ToList();
        }

        /// <summary>
        /// Steps 1000 / rateHz ms from start and includes end when it is reached; at 4 Hz from 1000
        /// to 2000, the offsets are 0, 250, 500, 750 and 1000.
        /// </summary>
        public List<int> GetTimestamps(int rateHz, long start, long end)
        {
            var msBetweenSamples = 1000.0/ rateHz;
            List<int> timestamps = new List<int>();
            double timestamp = start;

            while (timestamp <= end)
            {
                timestamps.Add((int)(timestamp - start));
                timestamp += msBetweenSamples;
            }

            return timestamps;
        }

        public List<double?> Resample(string key, int rateHz)
        {
            return Resample(key, rateHz, BaseTime + Timestamps[0], BaseTime + Timestamps[Timestamps.Count-1]);
        }

        /// <summary>
        /// For each grid time, i moves to the first stored offset not below it, capped at the last
        /// index. An i of 0 gives null, even at the first offset itself. An i within the stored
        /// values interpolates between entries i-1 and i, and an i past them repeats the last
        /// stored value. With offsets 0, 100 and 200 holding 1, 3 and 5, a grid time of 150 gives
        /// 4.
        /// </summary>
        public List<double?> Resample(string key, int rateHz, long start, long end)
        {
            var msBetweenSamples = 1000.0/ rateHz;
            var returnSamples = new List<double?>();
            double timestamp = start;

            int i = 0;
            while (timestamp <= end)
            {
                while (Timestamps[i] < (int)(timestamp - mBaseTime) && i < Timestamps.Count - 1)
                    i++;

                var samples = Values[key];
                
                double? sample = null;

                if (i == 0) sample = null;

                if (i == Timestamps.Count)
                    sample = samples[i-1];

                if (!sample.HasValue && i > 0 && i < samples.Count)
                    sample = Interpolate((int)(timestamp - mBaseTime), Timestamps[i-1], samples[i-1], Timestamps[i], samples[i]);

                if (i >= samples.Count)
                    sample = samples[samples.Count - 1];

                returnSamples.Add(sample);

                timestamp += msBetweenSamples;
            }

            return returnSamples;
        }

        /// <summary>
        /// Returns null when time lies outside the span of the two offsets or when either value is
        /// null.
        /// </summary>
        private double? Interpolate(int time, int timestamp1, double? sample1, int timestamp2, double? sample2)
        {
            if (time > timestamp2 && time > timestamp1)
                return null;
            if (time < timestamp1 && time < timestamp2)
                return null;
            if (sample1 == null || sample2 == null)
                return null;

            var slope = (((double)sample2 - (double)sample1) / (timestamp2 - timestamp1));
            return (double)sample1 + slope * (time - timestamp1);
        }

        /// <summary>
        /// An exact match returns the stored value, and a time between two offsets is interpolated.
        /// Past the last offset, or when the next offset has no stored value, the closest earlier
        /// value is returned. The result is null before the first offset or when the closest
        /// earlier offset has no stored value.
        /// </summary>
        internal double? GetInterpolatedValue(string key, long timestamp)
        {
            var searchStamp = (int)(timestamp - mBaseTime);

            var closestIndex = BinarySearch(Timestamps, searchStamp);
            if (closestIndex == -1)
                return null;
            if (closestIndex >= Values[key].Count)
                return null;
            var samples = Values[key];
            if (Timestamps[closestIndex] == searchStamp)
                return samples[closestIndex];
            if (closestIndex < Timestamps.Count - 1
                && closestIndex + 1 < samples.Count)
            {
                var interpolatedSample = Interpolate(
                    searchStamp,
                    Timestamps[closestIndex],
                    samples[closestIndex],
                    Timestamps[closestIndex + 1],
                    samples[closestIndex + 1]
                );

                return interpolatedSample;
            }
            else
                return samples[closestIndex];
        }

        /// <summary>
        /// Interpolation search over the sorted offsets: returns the needle's index, otherwise the
        /// index of the largest offset below it, or -1 if there is none. With 0, 100, 200, 300 and
        /// a needle of 250, the probes hit index 2 and then 3, and the result is 2.
        /// </summary>
        private int BinarySearch(List<int> haystack, int needle)
        {
            int min, max, mid, retval;

            min = 0;
            max = Timestamps.Count - 1;
            mid = 0;
            retval = -1;

            while (max >= min)
            {
                mid = midpoint(haystack, needle, min, max);
                if (haystack[mid] == needle)
                    return mid;
                else if (haystack[mid] < needle)
                    min = mid + 1;
                else
                    max = mid - 1;
            }

            if (haystack[mid] < needle)
                return mid;
            return mid - 1;
        }

        /// <summary>
        /// Estimates where the needle falls by assuming the offsets between min and max are evenly
        /// spread, then clamps the estimate into that range.
        /// </summary>
        private int midpoint(List<int> haystack, int needle, int min, int max)
        {
            if (min == max)
                return min;
            var mid = (int)((max - min) / (double)(haystack[max] - haystack[min]) * (needle - haystack[min])) + min;
            if (mid > max)
                return max;
            if (mid < min)
                return min;
            return mid;
        }
    }
}
