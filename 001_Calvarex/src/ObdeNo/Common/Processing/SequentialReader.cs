/*
 * Steps through all timing groups of a FlightData2 in time order, merging their timestamps into
 * one sequence. Each group keeps a position that is -1 before its first sample. Advance moves to
 * the earliest next timestamp across all groups and steps every group that has a sample exactly
 * there. GetCurrentValue returns a key's value only when its group has a sample at the current
 * timestamp. The constructor first skips ahead toward ExternalStartTime.
 */
using Calvarex.ObdeNo.Common.Output;
using System;
using System.Collections.Generic;

namespace Calvarex.ObdeNo.Common.Processing {
    public class SequentialReader {
        private FlightData2 mData;
        private long mCurrentTimestamp;
        /// <summary>
        /// Holds one position per group, matched to DataGroups by index.
        /// </summary>
        private List<int> mTimingGroupPositions = new List<int>();
        private Dictionary<string, Tuple<TimingGroup, int, List<double?>>> mGroupLookup = new Dictionary<string, Tuple<TimingGroup, int, List<double?>>>();

        public SequentialReader(FlightData2 data) {
            mData = data;

            foreach (TimingGroup group in mData.DataGroups) {
                int position = mTimingGroupPositions.Count;
                mTimingGroupPositions.Add(-1);
                foreach (string key in group.Values.Keys) {
                    // Each key maps to its group, that group's slot in the position list and its
                    // value list. A key that appears in two groups makes Add throw.
                    mGroupLookup.Add(key, new Tuple<TimingGroup, int, List<double?>>(group, position, group.Values[key]));
                }
            }

            // Advances until a timestamp at or after ExternalStartTime is reached or the data runs
            // out. A current timestamp of 0 also ends the skip.
            do {
            } while (Advance() && (mCurrentTimestamp != 0 && mCurrentTimestamp < mData.ExternalStartTime));
        }

        public long CurrentTimestamp {
            get {
                return mCurrentTimestamp;
            }
        }
        
        internal double? GetCurrentValue(string key) {
            Tuple<TimingGroup, int, List<double?>> groupInfo;

            mGroupLookup.TryGetValue(key, out groupInfo);
            if (groupInfo == null) {
                return null;
            }

            TimingGroup group = groupInfo.Item1;
            int position = mTimingGroupPositions[groupInfo.Item2];
            List<double?> values = groupInfo.Item3;

            // A group with no sample at this exact time returns null rather than its last value.
            if (position == -1 || mCurrentTimestamp != group.Timestamps[position] + group.BaseTime) {
                return null;
            }

            return values[position];
        }
        
        internal bool Advance() {
            long nextTimestamp = PickNextTimestamp();

            // Int64.MaxValue means every group is exhausted. A time past ExternalEndTime also ends
            // reading, and in both cases the current timestamp is left unchanged.
            if (nextTimestamp == Int64.MaxValue || nextTimestamp > mData.ExternalEndTime) {
                return false;
            }

            for (int i = 0; i < mData.DataGroups.Count; ++i) {
                TimingGroup group = mData.DataGroups[i];

                // Every group with a sample at the chosen time steps together. For example, group
                // A at 100 and 200 plus group B at 150 yield the sequence 100, 150, 200.
                if (mTimingGroupPositions[i] + 1 < group.Timestamps.Count
                    && group.Timestamps[mTimingGroupPositions[i] + 1] + group.BaseTime == nextTimestamp) {
                    mTimingGroupPositions[i]++;
                }
            }

            mCurrentTimestamp = nextTimestamp;

            return true;
        }

        private long PickNextTimestamp() {
            long earliestTimestamp = Int64.MaxValue;
            for (int i = 0; i < mData.DataGroups.Count; ++i) {
                TimingGroup group = mData.DataGroups[i];
                if (mTimingGroupPositions[i] + 1 < group.Timestamps.Count) {
                    long groupTimestamp = group.Timestamps[mTimingGroupPositions[i] + 1] + group.BaseTime;
                    // Candidates earlier than the current time are never chosen as the next
                    // timestamp.
                    if (groupTimestamp >= mCurrentTimestamp && groupTimestamp < earliestTimestamp) {
                        earliestTimestamp = groupTimestamp;
                    }
                }
            }
            return earliestTimestamp;
        }
    }
}
