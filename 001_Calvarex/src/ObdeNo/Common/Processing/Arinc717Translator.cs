/*
 * Turns ARINC 717 frames into timestamped parameter values as described by one
 * Arinc717Translation. Templates that list samples are decoded per sample: words are masked,
 * shifted and merged, and the result may be sign-extended. It then passes through a cubic
 * polynomial, an optional NCalc expression bound to "value" and an optional clamp. Templates
 * without samples fall back to legacy bit-range decoding, which logs a warning once per translator
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calvarex.ObdeNo.Common.Translations;
using NCalc;

namespace Calvarex.ObdeNo.Common.Processing {
    public class Arinc717Translator {

        private bool mSkipTransformation = false;

        private Arinc717Translation mTranslation;
        private Expression mExpression;

        private bool mOldWarning = false;
        public Arinc717Translator(Arinc717Translation translation, bool skipTransformation = false, string keyName = null) {
            mTranslation = translation;
            Key = keyName;

            // A transformation of exactly "value" builds no expression, so mExpression stays null
            // and that step is skipped.
            if (!mTranslation.Transformation.Equals("value")) {
                mExpression = new Expression(mTranslation.Transformation);
            }
            mSkipTransformation = skipTransformation;
        }

        public string Key { get; protected set; }

        public List<Tuple<long, double>> ExtractValues(Arinc717Frame frame) {
            if (mTranslation.Samples.Count > 0) {
                return ExtractNew(frame);
            }
            else {
                if (!mOldWarning) {
                    Logger.Warn("Template uses old style ARINC 717 decoding for parameter {0}.", mTranslation.Name);
                    mOldWarning = true;
                }
                return ExtractLegacy(frame);
            }
        }

        /// <summary>
        /// Lists each sample's position followed by letters for its enabled subframes; a sample in
        /// subframes 1 and 3 followed by one in subframe 2 gives "0AC1B".
        /// </summary>
        public string SamplePattern {
            get {
                string s = "";
                int index = 0;
                foreach (var sample in mTranslation.Samples) {
                    s += (index++).ToString();
                    if (sample.SubFrame1) s += "A";
                    if (sample.SubFrame2) s += "B";
                    if (sample.SubFrame3) s += "C";
                    if (sample.SubFrame4) s += "D";
                }
                return s;
            }
        }

        private List<Tuple<long, double>> ExtractNew(Arinc717Frame frame) {
            List<Tuple<long, double>> values = new List<Tuple<long, double>>();
            foreach (var sample in mTranslation.Samples) {
                var currentSample = ExtractSampleValue(sample, frame);
                double doubleSample = 0;
                if (currentSample != null) {
                    // Samples are spread over one second using integer division; with three
                    // samples the offsets are 0, 333 and 666 ms. A sample that yields null adds no
                    // entry.
                    long timestamp = frame.Timestamp + 1000 / mTranslation.Samples.Count * mTranslation.Samples.IndexOf(sample);
                    doubleSample = currentSample.Value;
                    if (mTranslation.SampleType == Arinc717Translation.Arinc717SampleTypes.Signed) {
                        // Check the for the sign bit
                        if ((1L << (mTranslation.SampleBitCount - 1) & currentSample.Value) > 0) {
                            // The sign bit is 1 so we sign extend the value
                            var newMask = UInt32.MaxValue << mTranslation.SampleBitCount;
                            // For a 12-bit sample 0xFFE, the mask sets bits 12 to 31 and the cast
                            // to int gives -2.
                            currentSample = newMask | currentSample;
                            doubleSample = (int)currentSample.Value;
                        }
                    }
                    // With skipTransformation set, the raw, possibly sign-extended value is
                    // returned.
                    if (!mSkipTransformation) {
                        // The polynomial A + B*x + C*x^2 + D*x^3 runs first; the expression then
                        // sees its result, and clamping applies last.
                        doubleSample =
                            mTranslation.CoefficientA +
                            mTranslation.CoefficientB * doubleSample +
                            mTranslation.CoefficientC * Math.Pow(doubleSample, 2) +
                            mTranslation.CoefficientD * Math.Pow(doubleSample, 3);
                        // Perform anything defined by a custom expression
                        if (mExpression != null) {
                            mExpression.Parameters["value"] = doubleSample;
                            doubleSample = Convert.ToDouble(mExpression.Evaluate());
                        }
                        
                        if (mTranslation.ClampToRange) {
                            // Post clamp the value to the range if it needs it
                            doubleSample = Math.Min(mTranslation.Max, doubleSample);
                            doubleSample = Math.Max(mTranslation.Min, doubleSample);
                        }
                        
                    }
                    values.Add(new Tuple<long, double>(timestamp, doubleSample));
                }
            }
            return values;
        }

        [Obsolete]
        private List<Tuple<long, double>> ExtractLegacy(Arinc717Frame frame) {
            List<Tuple<long, double>> values = new List<Tuple<long, double>>();
            if (LegacyValidSubFrame(frame)) {
                foreach (var wordindex in mTranslation.Words) {
                    long timestamp = frame.Timestamp + 1000 / mTranslation.Words.Count * mTranslation.Words.IndexOf(wordindex);
                    var rawVal = frame.GetWord(wordindex);
                    // The mask subtracts 2^(StartBit-1)-1 from 2^StopBit-1; for StartBit 1 and StopBit 12
                    // it comes to 0xFFF.
                    var mask = (ushort)((Math.Pow(2, mTranslation.StopBit) - 1) - (Math.Pow(2, mTranslation.StartBit - 1) - 1));

                    rawVal = (ushort)((rawVal & mask) >> (mTranslation.StartBit - 1));

                    // With StartBit 1 and StopBit 12, a raw 0xFFE has bit 11 set, so it is negated
                    // and masked to 0x002, and the value becomes -2 times CoefficientB.
                    var sign = true;
                    if (mTranslation.Signed) {
                        sign = (rawVal & ~(mask >> 1)) == 0 ;
                        if (!sign) {
                            rawVal = (ushort)(~rawVal + 1);
                            rawVal = (ushort)(rawVal & (mask >> 1));
                        }
                    }

                    double val = rawVal * mTranslation.CoefficientB * (sign ? 1 : -1);

                    values.Add(new Tuple<long, double>(timestamp, val));
                }
            }
            return values;
        }

        /// <summary>
        /// Returns null when the sample is not enabled for the frame's subframe, when a set
        /// SuperframeIndex differs, or when a word index exceeds WordsPerSubframe. Each word is
        /// masked, then shifted left by a positive Shift or right by the size of a zero or negative
        /// one, and ORed in. For example, 0xABC with mask 0xFC0 and shift -6 gives 0x2A, and 0x123
        /// with mask 0x03F and shift 6 gives 0x8C0, so together they give 0x8EA.
        /// </summary>
        private uint? ExtractSampleValue(Arinc717SampleDescription sample, Arinc717Frame frame) {
            if (!ValidSubFrame(sample, frame)) {
                return null;
            }
            else if (sample.SuperframeIndex != null && sample.SuperframeIndex != frame.SuperFrame) {
                return null;
            }

            uint val = 0;
            foreach (var word in sample.Words) {
                if (word.WordIndex > frame.WordsPerSubframe) {
                    return null;
                }
                uint rawVal = frame.GetWord(word.WordIndex);
                rawVal = rawVal & word.Mask;
                rawVal = word.Shift > 0 ? rawVal << Math.Abs(word.Shift) : rawVal >> Math.Abs(word.Shift);
                val |= rawVal;
            }

            return val;
        }

        [Obsolete]
        private bool LegacyValidSubFrame(Arinc717Frame frame) {
            return mTranslation.Subframes.Contains(frame.SubframeNumber);
        }

        /// <summary>
        /// Subframe numbers outside 1 to 4 are never valid.
        /// </summary>
        private bool ValidSubFrame(Arinc717SampleDescription sample, Arinc717Frame frame) {
            bool valid = false;
            switch (frame.SubframeNumber) {
                case 1: {
                        valid = sample.SubFrame1;
                        break;
                    }
                case 2: {
                        valid = sample.SubFrame2;
                        break;
                    }
                case 3: {
                        valid = sample.SubFrame3;
                        break;
                    }
                case 4: {
                        valid = sample.SubFrame4;
                        break;
                    }
            }
            return valid;
        }
    }
}
