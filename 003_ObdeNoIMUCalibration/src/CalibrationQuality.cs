/*
 * Scores a calibration matrix and vector by applying them to recorded samples and measuring how
 * evenly the corrected magnitudes spread. The constructor does all the work. It reads 12 values
 * per record and uses only the first three, divides each corrected magnitude by the mean of all of
 * them, and scales the sample variance of those ratios by 0.068.
 */
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObdeNo.IMUCalibration
{
    public class CalibrationQuality
    {
        private List<double> mMeasurements;
        private int mMeasurementCount;
        private double[,] mCalibrationMatrix;
        private double[] mCalibrationVector;

        private double mNormalizedVariance;
        private double mQualityMax;
        private double mQualityMin;

        private List<double> mVariations;

        public CalibrationQuality(List<double> measurements, double[,] calibrationMatrix, double[] calibrationVector)
        {
            mMeasurements = measurements;
            // Integer division; a trailing partial record of fewer than 12 values is ignored.
            mMeasurementCount = measurements.Count / 12;
            mCalibrationMatrix = calibrationMatrix;
            mCalibrationVector = calibrationVector;

            CalculateCalibrationVariations();
            CalculateVariationStdDeviation();
        }

        public double CalibrationQualityMax
        {
            get
            {
                return mQualityMax;
            }
        }
        public double CalibrationQualityMin
        {
            get
            {
                return mQualityMin;
            }
        }

        public double NormalizedVariance
        {
            get { return mNormalizedVariance; }
        }

        /// <summary>
        /// For each record m the corrected vector is C·(m − v); its length divided by the mean
        /// length over all records is the quality factor, so the factors average 1. E.g. lengths 45
        /// and 55 give a mean of 50 and factors 0.9 and 1.1.
        /// </summary>
        private void CalculateCalibrationVariations()
        {
            double avgMag = 0;
            DenseVector caliV = new DenseVector(mCalibrationVector);
            Matrix C = DenseMatrix.OfArray(mCalibrationMatrix);


            // Calculate the mean magnitude

            for (int i = 0; i < mMeasurementCount; i++)
            {
                DenseVector A = new DenseVector(new double[] { mMeasurements[i * 12], mMeasurements[i * 12 + 1], mMeasurements[i * 12 + 2] });
                avgMag += C.Multiply(A.Subtract(caliV)).Norm(2);
            }

            avgMag /= mMeasurementCount;


            // Get the normalized quality factors

            List<double> q = new List<double>();
            for (int i = 0; i < mMeasurementCount; i++)
            {
                DenseVector A = new DenseVector(new double[] { mMeasurements[i * 12], mMeasurements[i * 12 + 1], mMeasurements[i * 12 + 2] });
                Vector<double> mM = C.Multiply(A.Subtract(caliV));
                q.Add(mM.Divide(avgMag).Norm(2));
            }


            mVariations = q;
            mQualityMax = q.Max();
            mQualityMin = q.Min();
        }

        /// <summary>
        /// Sample variance (n − 1 divisor) of the factors, divided by 0.068; factors 0.9 and 1.1
        /// give variance 0.02 and a normalized variance of about 0.294.
        /// </summary>
        private void CalculateVariationStdDeviation()
        {
            if (mVariations == null || mVariations.Count == 0)
            {
                return;
            }

            double avg = mVariations.Average();
            double sigma = Math.Sqrt(mVariations.Sum(d => Math.Pow(d - avg, 2)) / (mVariations.Count() - 1));

            double variance = Math.Pow(sigma, 2);
            mNormalizedVariance = (variance) / (0.068);
        }
    }
}
