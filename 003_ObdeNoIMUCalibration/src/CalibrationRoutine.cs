/*
 * Collects IMU samples, rotates them by a fixed rotation matrix, and feeds them to the
 * HardSoftIronCalibration library, which decides which samples to keep and computes a calibration
 * matrix and vector from the kept ones. Each sample enters through AddMeasurement and is stored
 * raw and rotated; if kept, it also goes into per-axis buffers. From the sixth kept point on, each
 * kept point recomputes the calibration and its CalibrationQuality score before
 * GoodMeasurementReceived is raised. The library is started in the constructor and ended in
 * Dispose. Results are exposed as the double arrays, float copies, text tables and a dump of all
 * received data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VectorNav.Algorithms.Matlab;
using MathNet.Numerics.LinearAlgebra.Double;

namespace ObdeNo.IMUCalibration
{
    public sealed class CalibrationRoutine : IDisposable
    {
        /// <summary>
        /// Passed unchanged to Hsi2DComputeHsi.
        /// </summary>
        double mCalbefen;
        double mLongitude;
        int mGoodPointCount;

        /// <summary>
        /// Cap on kept points; each per-axis block in the two buffers below holds this many
        /// entries.
        /// </summary>
        const int MAX_MEASUREMENTS = 4000;

        /// <summary>
        /// Flat 9-entry rotation applied to every incoming sample.
        /// </summary>
        double[] mRotationMatrix = new double[9];
        double mDeltaTheta;
        /// <summary>
        /// Updated by the library on each Hsi2DDataCollection call and carried from sample to
        /// sample.
        /// </summary>
        double[] mGravityVector;

        /// <summary>
        /// Axis-blocked: axis k of kept point i sits at k * MAX_MEASUREMENTS + i, so the second
        /// axis of point 7 is at index 4007.
        /// </summary>
        double[] mMagneticMeasurements = new double[ MAX_MEASUREMENTS * 3 ];
        double[] mYPRMeasurements = new double[MAX_MEASUREMENTS * 3];

        /// <summary>
        /// Twelve values per received sample: rotated mag, accel and rates, then rotated ypr in
        /// degrees. It is also the input to CalibrationQuality, so quality is scored over every
        /// received sample, not only the kept ones.
        /// </summary>
        List<double> mAllReceivedMeasurements = new List<double>();
        List<double> mAllReceivedMeasurementsUnrotated = new List<double>();
        /// <summary>
        /// The 12 values of each kept sample only.
        /// </summary>
        List<double> mGoodPoints = new List<double>();

        double[] mCalibrationVector = new double[3];
        double[,] mCalibrationMatrix = new double[3, 3];
        CalibrationQuality mCalQuality;

        /// <summary>
        /// Serialises AddMeasurement so samples from different threads do not interleave in the
        /// lists, buffers and count.
        /// </summary>
        object mAddMeasurementLock = new object();

        public event EventHandler GoodMeasurementReceived;


        /// <summary>
        /// Only the first nine entries of rotationMatrix are read; copying them keeps later changes
        /// by the caller out of this routine.
        /// </summary>
        public CalibrationRoutine(double calbefen, double longitude, double[] rotationMatrix)
        {
            // init Lib HSI:
            HardSoftIronCalibration.Init();

            mCalbefen = calbefen;
            mLongitude = longitude;

            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    mRotationMatrix[(i * 3) + j] = rotationMatrix[(i * 3) + j];
                }
            }

            mGravityVector = new double[3];
            mDeltaTheta = 0;
            mGoodPointCount = 0;
        }

        public List<double> GoodPoints
        {
            get { return mGoodPoints; }
        }

        /// <summary>
        /// Input layout is mag, accel, rates, ypr, three values each.
        /// </summary>
        public void AddMeasurement(double[] meas, int rate)
        {
            // Splits a 12-value sample into its four parts and reorders them for the overload
            // below; this is the form subscribed to the measurement event.
            double[] mag = new double[3];
            double[] ypr = new double[3];
            double[] accel = new double[3];
            double[] rates = new double[3];

            Array.Copy(meas, 0, mag, 0, 3);
            Array.Copy(meas, 3, accel, 0, 3);
            Array.Copy(meas, 6, rates, 0, 3);
            Array.Copy(meas, 9, ypr, 0, 3);

            AddMeasurement(ypr, mag, accel, rates, rate);
        }

        /// <summary>
        /// Stores the sample unrotated, rotates all four parts by mRotationMatrix, stores the
        /// rotated 12 values and passes them on. Orientation is rotated as a DCM: degrees to
        /// radians, ypr to DCM, rotation times DCM, back to ypr, radians to degrees, so 90° goes in
        /// as π/2 and comes out in degrees. The ypr array passed in is overwritten with the rotated
        /// angles.
        /// </summary>
        public void AddMeasurement(double[] ypr, double[] magnetic, double[] accel, double[] rates_rad, int rate)
        {
            lock (mAddMeasurementLock)
            {

                // save all received, unrotated mags:
                mAllReceivedMeasurementsUnrotated.AddRange(magnetic);
                mAllReceivedMeasurementsUnrotated.AddRange(accel);
                mAllReceivedMeasurementsUnrotated.AddRange(rates_rad);
                mAllReceivedMeasurementsUnrotated.AddRange(ypr);

                // first, rotate values to account for physical placement of PCB on motor:
                for (int i = 0; i < 3; i++)
                {
                    ypr[i] = ypr[i] * (Math.PI / 180);
                }

                // rotate yaw          
                double[] yprDCM = new double[9];
                HardSoftIronCalibration.YPRToDCM(ypr, ref yprDCM);

                double[] yprDCMOut = new double[9];
                HardSoftIronCalibration.MultiplyMM(mRotationMatrix, yprDCM, ref yprDCMOut);

                HardSoftIronCalibration.DCMToYPR(yprDCMOut, ref ypr);

                for (int i = 0; i < 3; i++)
                {
                    ypr[i] = ypr[i] * (180 / Math.PI);
                }


                // rotate mag            
                double[] mag = new double[3];
                HardSoftIronCalibration.MultiplyMV(mRotationMatrix, magnetic, ref mag);

                // rotate accel:       
                double[] accel_rot = new double[3];
                HardSoftIronCalibration.MultiplyMV(mRotationMatrix, accel, ref accel_rot);

                // rotate rates:
                double[] rates_rot = new double[3];
                HardSoftIronCalibration.MultiplyMV(mRotationMatrix, rates_rad, ref rates_rot);

                // build rotated measurements array:
                double[] rotatedMeas = new double[9];
                Array.Copy(mag, 0, rotatedMeas, 0, 3);
                Array.Copy(accel_rot, 0, rotatedMeas, 3, 3);
                Array.Copy(rates_rot, 0, rotatedMeas, 6, 3);


                // save rotated values:
                mAllReceivedMeasurements.AddRange(rotatedMeas);
                mAllReceivedMeasurements.AddRange(ypr);

                // now add measurement to library:
                List<double> tmp = new List<double>();
                tmp.AddRange(rotatedMeas);
                tmp.AddRange(ypr);

                AddMeasurementInternal(tmp.ToArray(), rate);
            }
        }

        private void AddMeasurementInternal(double[] meas, int rate)
        {
            // Holds nine values, the rotated mag, accel and rates; only the first three are kept
            // as magnetic data.
            double[] mag = new double[9];
            Array.Copy(meas, 0, mag, 0, 9);

            double[] ypr = new double[3];
            Array.Copy(meas, 9, ypr, 0, 3);

            // The library decides acceptance from the sample, the count kept so far and its
            // running gravity vector and angle, which it updates by reference.
            bool goodMeasurement = HardSoftIronCalibration.Hsi2DDataCollection(mag, ypr, mGoodPointCount, ref mGravityVector, ref mDeltaTheta, rate);

            // Kept samples beyond 4000 are dropped, so the count and buffers stop growing.
            if (goodMeasurement && mGoodPointCount < MAX_MEASUREMENTS)
            {
                mGoodPoints.AddRange(meas);
                mMagneticMeasurements[mGoodPointCount] = mag[0];
                mMagneticMeasurements[MAX_MEASUREMENTS + mGoodPointCount] = mag[1];
                mMagneticMeasurements[MAX_MEASUREMENTS * 2 + mGoodPointCount] = mag[2];
                mYPRMeasurements[mGoodPointCount] = ypr[0];
                mYPRMeasurements[MAX_MEASUREMENTS + mGoodPointCount] = ypr[1];
                mYPRMeasurements[MAX_MEASUREMENTS * 2 + mGoodPointCount] = ypr[2];

                mGoodPointCount++;

                // The calibration is recomputed on every kept point after the fifth, so the matrix
                // and NormalizedVariance exist from the sixth point on.
                if (mGoodPointCount > 5)
                {
                    ProcessData();
                }

                // Raised after ProcessData, so handlers see the updated result; it runs inside the
                // lock on the thread that added the sample.
                if (GoodMeasurementReceived != null)
                {
                    GoodMeasurementReceived(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Writes C#-style array literals of the raw and rotated samples and the rotation matrix.
        /// Each Remove drops the last comma and leaves its space before the closing brace. The
        /// variance line appears only once ProcessData has run.
        /// </summary>
        public string GetCollectedData()
        {
            StringBuilder s = new StringBuilder();

            s.Append("double[] meas = new double[] { ");
            foreach (double d in mAllReceivedMeasurementsUnrotated)
            {
                s.Append(d.ToString() + ", ");
            }
            s.Remove(s.Length - 2, 1);
            s.AppendLine("};");

            s.Append("double[] measRotated = new double[] { ");
            foreach (double d in mAllReceivedMeasurements)
            {
                s.Append(d.ToString() + ", ");
            }
            s.Remove(s.Length - 2, 1);
            s.AppendLine("};");

            s.Append("int measCount = ");
            // Sample count, at 12 values per sample.
            s.Append(mAllReceivedMeasurements.Count / 12);
            s.AppendLine(";");

            s.Append("double[] transposedRotationMatrix = new double[] { ");
            foreach (double d in mRotationMatrix)
            {
                s.Append(d.ToString() + ", ");
            }
            s.Remove(s.Length - 2, 1);
            s.AppendLine("};");


            if (mCalQuality != null)
            {
                s.AppendLine("double normalizedVariance = " + mCalQuality.NormalizedVariance.ToString() + ";");
            }

            return s.ToString();

        }

        public int GoodPointCount
        {
            get { return mGoodPointCount; }
        }

        /// <summary>
        /// Packs the kept points into arrays of length 3n, with axis k of point i at k * n + i,
        /// converts ypr to radians and calls the library solver. The returned flat matrix is read
        /// column-wise, so entry c[i + 3j] becomes [i, j]; e.g. c[1] lands at [1, 0]. A new
        /// CalibrationQuality is then built from all received samples.
        /// </summary>
        public void ProcessData()
        {
            double[] c_matrix = new double[9];
            mCalibrationVector = new double[3];

            double[] mag = new double[3 * mGoodPointCount];
            for (int i = 0; i < mGoodPointCount; i++)
            {
                mag[0 + i] = mMagneticMeasurements[i];
                mag[mGoodPointCount + i] = mMagneticMeasurements[MAX_MEASUREMENTS + i];
                mag[mGoodPointCount * 2 + i] = mMagneticMeasurements[MAX_MEASUREMENTS * 2 + i];
            }

            // rotated ypr in rad:
            double[] ypr = new double[3 * mGoodPointCount];
            for (int i = 0; i < mGoodPointCount; i++)
            {
                ypr[0 + i] = mYPRMeasurements[i] * (Math.PI / 180);
                ypr[mGoodPointCount + i] = mYPRMeasurements[MAX_MEASUREMENTS + i] * (Math.PI / 180);
                ypr[mGoodPointCount * 2 + i] = mYPRMeasurements[MAX_MEASUREMENTS * 2 + i] * (Math.PI / 180);
            }

            HardSoftIronCalibration.Hsi2DComputeHsi(mag, ypr, mGoodPointCount, mCalbefen, mLongitude, ref c_matrix, ref mCalibrationVector);

            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    mCalibrationMatrix[i, j] = c_matrix[i + 3 * j];
                }
            }

            mCalQuality = new CalibrationQuality(mAllReceivedMeasurements, CalibrationMatrix, CalibrationVector);



        }

        /// <summary>
        /// This and the next two read the quality object, which exists only after ProcessData has
        /// run, from the sixth kept point on.
        /// </summary>
        public double CalibrationQualityMax
        {
            get
            {
                return mCalQuality.CalibrationQualityMax;
            }
        }
        public double CalibrationQualityMin
        {
            get
            {
                return mCalQuality.CalibrationQualityMin;
            }
        }
        public double NormalizedVariance
        {
            get
            {
                return mCalQuality.NormalizedVariance;
            }
        }

        /// <summary>
        /// Returns the internal array itself; each ProcessData run overwrites its entries in place.
        /// </summary>
        public double[,] CalibrationMatrix
        {
            get
            {
                return mCalibrationMatrix;
            }
        }

        /// <summary>
        /// ProcessData assigns a new array before each solve, so a reference taken earlier keeps
        /// the old values.
        /// </summary>
        public double[] CalibrationVector
        {
            get { return mCalibrationVector; }
        }

        /// <summary>
        /// Float copies used for the device write; values are narrowed to single precision.
        /// </summary>
        public float[,] CalibrationMatrixF
        {
            get
            {
                float[,] mat = new float[3, 3];
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        mat[i, j] = (float)mCalibrationMatrix[i, j];
                    }
                }
                return mat;
            }
        }

        public float[] CalibrationVectorF
        {
            get
            {
                float[] vec = new float[] { (float)mCalibrationVector[0], (float)mCalibrationVector[1], (float)mCalibrationVector[2] };
                return vec;
            }
        }

        /// <summary>
        /// Three rows, each holding that row of the matrix and then the matching vector entry, at
        /// four decimals padded to eight characters.
        /// </summary>
        public string GetResultString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine();
            sb.AppendLine("Calibration Result:                         ");
            sb.AppendLine("|  Matrix                            |  Vector");
            for (int i = 0; i < 3; i++)
            {
                sb.Append("| ");
                for (int j = 0; j < 3; j++)
                {
                    sb.Append(CalibrationMatrix[i, j].ToString("0.####").PadLeft(8) + ", ");
                }

                sb.Append("     | " + CalibrationVector[i].ToString("0.####").PadLeft(8) + "\n");
            }
            sb.AppendLine();

            return sb.ToString();
        }

        /// <summary>
        /// Reads NormalizedVariance, so it needs ProcessData to have run.
        /// </summary>
        public string GetPrettyResultString()
        {
            var builder = new StringBuilder();

            builder.AppendLine(GoodPointCount.ToString() + " Points, Normalized Variance: " + NormalizedVariance.ToString("0.###"));
            builder.AppendLine();

            builder.AppendLine("Matrix");
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    builder.Append(this.CalibrationMatrix[i, j].ToString("0.####").PadLeft(8) + "   ");
                }
                builder.AppendLine();
            }

            builder.AppendLine("\nVector");
            for (int i = 0; i < 3; i++)
            {
                    builder.Append(this.CalibrationVector[i].ToString("0.####").PadLeft(8) + "   ");
            }
            builder.AppendLine();

            return builder.ToString();
        }

        /// <summary>
        /// Ends the library session started in the constructor.
        /// </summary>
        public void Dispose()
        {
            HardSoftIronCalibration.Terminate();
            GC.SuppressFinalize(this);
        }
    }
}
