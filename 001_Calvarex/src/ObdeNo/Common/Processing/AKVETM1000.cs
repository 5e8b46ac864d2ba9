using System;
using System.Text.RegularExpressions;
using System.Text;
using System.Collections.Generic;
using Calvarex.ObdeNo.Common.Translations.Ports;

namespace Calvarex.ObdeNo.Common.Processing {

    // Example input data
    // 201217,130212.12,-296.33,-10.64,-7.38,71.23,24.54,-9.27,213.56,-6.56,28.63,1002.3,114.0,254.8,80398,
    // 10.9,11.0,-.4,-1.9,0,308,0196,B7
    public class AKVETM1000 : PortDataProcessor {
        /// <summary>
        /// Reads the fixed-layout lines from the unit, with the same fragment buffering as the
        /// Aerodyne processor.
        /// </summary>
        private readonly ETM1000Definition mDefinition;
        private long mLastTimestamp = 0;

        // Regex for the expected data from the EMs with the special checksum characters
        private Regex mMatcher = new Regex("([0-9/]{10},[0-9:.]{9,10}),([0-9-.]+,){19}([0-9a-fA-F]{4}),([0-9a-fA-F]{2})\\r\\n");
        private string mInput = "";

        private readonly Dictionary<string, Dictionary<long, double>> mValues = new Dictionary<string, Dictionary<long, double>>();

        public AKVETM1000(ETM1000Definition def) {
            mDefinition = def;
            mDefinition.SetupParameters();
            // putting values in depending on how many parameters there are
            foreach (PortDefinition.DynamicParameter param in mDefinition.Parameters) {
                mValues[mDefinition.Prefix + param.Index] = new Dictionary<long, double>();
            }
        }

        public override void HandleLog(PortDataEntry log) {
            // The timestamp of the first fragment becomes the timestamp of the whole record.
            if (mLastTimestamp == 0) {
                mLastTimestamp = log.time_tMs;
            }

            mInput += Encoding.ASCII.GetString(log.data);

            // logs from the EM come in little Strings we concatenate them into our expected data then placing them into the "map".
            if (mMatcher.IsMatch(mInput)) {
                Match match = mMatcher.Match(mInput);

                PutValues(mLastTimestamp, match.Value);
                // Every complete record in the buffer is removed, although only the first one was
                // parsed.
                mInput = mMatcher.Replace(mInput, "");
                mLastTimestamp = 0;
            }
            //Making sure the string is not too long
            if (mInput.Length > 200) {
                // Buffer content over 200 characters is treated as noise and dropped with the
                // pending timestamp.
                mLastTimestamp = 0;
                mInput = "";
            }
        }

        // Returning values for the flight data
        public override Dictionary<string, Dictionary<long, double>> GetValues() {
            return mValues;
        }

        // Putting the actual Flight Parameter Values into our parameters
        private void PutValues(long timestamp, string line) {
            try {
                string[] values = line.Split(new string[] { "," }, StringSplitOptions.None);
                foreach (PortDefinition.DynamicParameter param in mDefinition.Parameters) {
                    // Offsets index the comma-split fields, so the date and time fields take
                    // offsets 0 and 1.
                    mValues[mDefinition.Prefix + param.Index][timestamp] = double.Parse(values[param.Offset]);
                }
            } catch (FormatException) {
                // A format error can strike partway through, so values already written at this
                // timestamp are removed to keep the parameters consistent.
                foreach (PortDefinition.DynamicParameter param in mDefinition.Parameters) {
                    if (mValues[mDefinition.Prefix + param.Index].ContainsKey(mLastTimestamp)) {
                        mValues[mDefinition.Prefix + param.Index].Remove(mLastTimestamp);
                    }
                }
                Logger.Warn("Invalid line in Aerodyne data: \"{0}\"", line);
            }
        }
    }
}
