/*
 * Turns one ARINC 429 word into an engineering value for a single translation entry. HasValue
 * decides whether a word belongs to the entry by label, channel and optional SDI. ExtractValue
 * then decodes the raw bits as BCD, discrete or BNR, and applies a cubic polynomial, an optional
 * NCalc formula and optional clamping. The constructor flag can skip those transformation steps,
 * so the raw decoded value is returned.
 */
using System;
using System.Linq;
using Calvarex.ObdeNo.Common.Translations;
using NCalc;

namespace Calvarex.ObdeNo.Common.Processing
{
    public class Arinc429Translator
    {
        private bool mSkipTransformation;
        private Arinc429Translation mTranslation;
        private Expression mExpression;

        /// <summary>
        /// A Transformation of exactly "value" is treated as identity, so no expression is built
        /// and ExtractValue skips evaluation. Any other text is parsed once here and reused for
        /// every word.
        /// </summary>
        public Arinc429Translator(Arinc429Translation translation, bool skipTransformation = false)
        {
            mTranslation = translation;
            if (!mTranslation.Transformation.Equals("value"))
            {
                mExpression = new Expression(mTranslation.Transformation);
            }
            mSkipTransformation = skipTransformation;
        }

        public bool IgnoreStatus
        {
            get
            {
                return mTranslation.IgnoreStatus;
            }
        }

        /// <summary>
        /// Throws when HasValue rejects the word, so callers filter with HasValue first. Example
        /// with CoefficientA 1, B 2, C and D 0, no formula and clamping to 0..100: a raw 10 becomes
        /// 21, and a raw 60 becomes 121, which is clamped to 100.
        /// </summary>
        public double ExtractValue(Arinc429Word word)
        {
            if (!HasValue(word))
            {
                throw new Exception("Cannot extract value from this ARINC 429 word, it has an unexpected label.");
            }

            double result;
            // BCD takes precedence when both BCD and Discrete are set; with neither flag set, the
            // word is read as BNR.
            if (mTranslation.BCD.HasValue && mTranslation.BCD.Value)
            {
                result = word.GetBCDValue(mTranslation.Bits, mTranslation.Signed);
            }
            else if (mTranslation.Discrete.HasValue && mTranslation.Discrete.Value)
            {
                if (mTranslation.Mask.HasValue && mTranslation.Shift.HasValue)
                {
                    result = word.getDiscreteValue(mTranslation.Mask.Value, mTranslation.Shift.Value);
                }
                else
                {
                    // The raw 0 still passes through the polynomial below, so the output becomes
                    // CoefficientA unless transformation is skipped.
                    Logger.Warn("ARINC 429 discrete translation is missing mask or shift.");
                    result = 0;
                }
            }
            else
            {
                result = word.GetBNRValue(mTranslation.Bits, mTranslation.Signed);
            }

            if (!mSkipTransformation)
            {
                result = mTranslation.CoefficientA +
                    mTranslation.CoefficientB * result +
                    mTranslation.CoefficientC * Math.Pow(result, 2) +
                    mTranslation.CoefficientD * Math.Pow(result, 3);

                if (mExpression != null)
                {
                    // The same Expression instance serves every call; its value parameter is
                    // overwritten before each evaluation.
                    mExpression.Parameters["value"] = result;
                    result = Convert.ToDouble(mExpression.Evaluate());
                }
                if (mTranslation.ClampToRange)
                {
                    // Max is applied before Min, so if Min exceeds Max every result ends at Min.
                    result = Math.Min(mTranslation.Max, result);
                    result = Math.Max(mTranslation.Min, result);
                }
            }

            return result;
        }

        public bool HasValue(Arinc429Word word)
        {
            var labelCorrect = word.LabelString == mTranslation.Label;
            var channelCorrect = word.Channel == mTranslation.Channel;
            // A translation with no SDI accepts a word carrying any SDI.
            var sdiCorrect = mTranslation.SDI.HasValue ? word.SDI == mTranslation.SDI : true;
            return labelCorrect && channelCorrect && sdiCorrect;
        }
    }
}
