/*
 * Reassembles comma-separated text records from fragments of port data and stores selected fields
 * as numeric series keyed by parameter name and timestamp. Each HandleLog call appends the ASCII
 * text of one entry to a buffer. Once the buffer holds a complete record, the field at each
 * parameter's Offset is parsed and stored under the timestamp of the record's first fragment.
 * GetValues returns the live dictionary, so callers also see values added after the call.
 */
using System;
using System.Text.RegularExpressions;
using System.Text;
using System.Collections.Generic;
using Calvarex.ObdeNo.Common.Translations.Ports;

namespace Calvarex.ObdeNo.Common.Processing {
    class AerodyneDAU : PortDataProcessor {
        private readonly AerodyneDefinition mDefinition;
        private long mLastTimestamp = 0;

        /// <summary>
        /// A complete record is 16 comma-terminated fields made of word characters, spaces,
        /// hyphens, colons or dots, followed by a final field and CRLF.
        /// </summary>
        private readonly Regex mMatcher = new Regex("([\\w- :\\.]+,){16}[ \\w\\.]+\\r\\n");
        private string mInput = "";

        private readonly Dictionary<string, Dictionary<long, double>> mValues = new Dictionary<string, Dictionary<long, double>>();

        public AerodyneDAU(AerodyneDefinition definition) {
            mDefinition = definition;
            mDefinition.SetupParameters();
            foreach (PortDefinition.DynamicParameter param in mDefinition.Parameters) {
                // One series is created per parameter, keyed by prefix plus index, so the parse
                // methods can index it without checking.
                mValues[mDefinition.Prefix + param.Index] = new Dictionary<long, double>();
            }
        }

        public override void HandleLog(PortDataEntry log) {
            // Zero marks that no record is in progress, so the first fragment of a new record
            // supplies its timestamp.
            if (mLastTimestamp == 0) {
                mLastTimestamp = log.time_tMs;
            }

            mInput += Encoding.ASCII.GetString(log.data);

            if (mMatcher.IsMatch(mInput)) {
                Match match = mMatcher.Match(mInput);
                try {
                    // Only these two aircraft types are parsed. A matched record for any other
                    // type is removed from the buffer without storing values.
                    if (mDefinition.AircraftType == AerodyneDefinition.ARRODYNE_BELL_429) {
                        PutValuesBellMedium(mLastTimestamp, match.Value);
                    }
                    if (mDefinition.AircraftType == AerodyneDefinition.ARRODYNE_AS350_B2) {
                        PutValuesAS350B2(mLastTimestamp, match.Value);
                    }
                } catch (FormatException) {
                    // A bad field can leave earlier parameters already stored at this timestamp.
                    // Removing the timestamp from every series keeps each record all-or-nothing.
                    foreach (PortDefinition.DynamicParameter param in mDefinition.Parameters) {
                        if (mValues[mDefinition.Prefix + param.Index].ContainsKey(mLastTimestamp)) {
                            mValues[mDefinition.Prefix + param.Index].Remove(mLastTimestamp);
                        }
                    }
                    Logger.Warn("Invalid line in Aerodyne data: \"{0}\"", match.Value);
                }
                // Replace strips every complete record from the buffer, even though only the first
                // match was parsed.
                mInput = mMatcher.Replace(mInput, "");
                mLastTimestamp = 0;
            }

            // Caps the buffer at 200 characters so unmatched data cannot grow it without limit.
            // Any partial record is dropped along with the timestamp.
            if (mInput.Length > 200) {
                mLastTimestamp = 0;
                mInput = "";
            }
        }

        public override Dictionary<string, Dictionary<long, double>> GetValues() {
            return mValues;
        }

        private void PutValuesBellMedium(long timestamp, string line) {
            string[] values = line.Split(new string[] { "," }, StringSplitOptions.None);
            foreach (PortDefinition.DynamicParameter param in mDefinition.Parameters) {
                mValues[mDefinition.Prefix + param.Index][timestamp] = double.Parse(values[param.Offset]);
            }
        }

        private void PutValuesAS350B2(long timestamp, string line) {
            string[] values = line.Split(new string[] { "," }, StringSplitOptions.None);
            foreach (PortDefinition.DynamicParameter param in mDefinition.Parameters) {
                mValues[mDefinition.Prefix + param.Index][timestamp] = double.Parse(values[param.Offset]);
            }
        }
    }
}
