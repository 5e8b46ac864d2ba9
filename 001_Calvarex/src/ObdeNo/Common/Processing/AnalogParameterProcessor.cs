/*
 * Converts a raw analog reading to an engineering value in up to three steps. First a polynomial
 * is applied to the input, then an optional NCalc expression whose variable "value" holds the
 * polynomial result, then an optional clamp to a range. Both constructors build the single
 * polynomial, but only the translation-based one sets the clamp settings and the name.
 */
using NCalc;
using Calvarex.ObdeNo.Common.Translations;
using System.Collections.Generic;
using System;

namespace Calvarex.ObdeNo.Common.Processing {
    public class AnalogParameterProcessor {
        private List<Polynomial> mPolynomials = new List<Polynomial>();
        private Expression mExpression;

        private bool mClampToRange;
        private double mRangeMin;
        private double mRangeMax;

        private string mName;

        public AnalogParameterProcessor(AnalogTranslation translation) {
            // The transformation "value" means identity, so no expression is built and Process
            // skips the evaluation step.
            if (!(translation.Transformation.Equals("value"))) {
                mExpression = new Expression(translation.Transformation);
            }

            // Coefficients run from the constant term upward, giving A + B·x + C·x² + D·x³.
            mPolynomials.Add(new Polynomial(new double[] { translation.CoefficientA, translation.CoefficientB, translation.CoefficientC, translation.CoefficientD }));
            mClampToRange = translation.ClampToRange;
            mRangeMin = translation.Min;
            mRangeMax = translation.Max;
            mName = translation.Name;
        }

        public AnalogParameterProcessor(double[] polynomial, string function) {
            if (!(function.Equals("value"))) {
                mExpression = new Expression(function);
            }

            mPolynomials.Add(new Polynomial(polynomial));
        }
        
        public double Process(double input) {
            double workingValue = input;

            foreach (Polynomial poly in mPolynomials) {
                // Only polynomials with no range bounds are applied. For example, coefficients {1,
                // 2, 0, 0} with input 3 give 1 + 2·3 = 7.
                if ((!poly.Min.HasValue) && (!poly.Max.HasValue)) {
                    double x = workingValue;
                    workingValue = poly.Coefficients[0];

                    for (int i = 1; i < poly.Coefficients.Length; ++i) {
                        workingValue += (Math.Pow(x, i) * poly.Coefficients[i]);
                    }
                }
            }

            if (null != mExpression) {
                // The parsed expression is reused on every call, with its value parameter
                // overwritten each time.
                mExpression.Parameters["value"] = workingValue;
                workingValue = Convert.ToDouble(mExpression.Evaluate());
            }

            // Applies the maximum first, then the minimum. With a range of 0 to 100, an input of
            // 120 becomes 100 and -5 becomes 0.
            if (mClampToRange) {
                workingValue = Math.Min(mRangeMax, workingValue);
                workingValue = Math.Max(mRangeMin, workingValue);
            }

            return workingValue;
        }

        private struct Polynomial {
            public double? Min;
            public double? Max;
            public double[] Coefficients;

            public Polynomial(double min, double max, double[] coefficients) {
                Min = min;
                Max = max;
                Coefficients = coefficients;
            }

            public Polynomial(double[] coefficients) {
                Coefficients = coefficients;
                Min = null;
                Max = null;
            }
        }
    }
}
