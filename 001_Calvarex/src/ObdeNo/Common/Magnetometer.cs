/*
 * Holds one magnetometer and gyroscope sample as six floats that follow the common ION100Log
 * header in a binary log. The reader constructor and Write use the same field order, so a record
 * written here reads back with the same values. IsDropout flags a sample whose six readings are
 * all zero, and the static helpers convert between radians and degrees.
 */
namespace Calvarex.ObdeNo.Common
{
    using System.IO;

    public class Magnetometer : ION100Log
    {
        public float magnetometer_x;
        public float magnetometer_y;
        public float magnetometer_z;
        public float gyroscope_x;
        public float gyroscope_y;
        public float gyroscope_z;

        /// <summary>
        /// Do nothing constructor for serialization
        /// </summary>
        public Magnetometer()
        { }

        /// <summary>
        /// The base header goes first, then the six floats in the exact order the reader
        /// constructor expects; reordering either side shifts every later value.
        /// </summary>
        internal override void Write(System.IO.BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write(this.magnetometer_x);
            writer.Write(this.magnetometer_y);
            writer.Write(this.magnetometer_z);
            writer.Write(this.gyroscope_x);
            writer.Write(this.gyroscope_y);
            writer.Write(this.gyroscope_z);
        }

        /// <summary>
        /// Create an stats record from a prepared binary reader
        /// </summary>
        /// <param name="reader">The binary reader preset to the position in the byte array for the stats record</param>
        internal Magnetometer(BinaryReader reader)
            : base(reader)
        {
            this.magnetometer_x = reader.ReadSingle();
            this.magnetometer_y = reader.ReadSingle();
            this.magnetometer_z = reader.ReadSingle();
            this.gyroscope_x = reader.ReadSingle();
            this.gyroscope_y = reader.ReadSingle();
            this.gyroscope_z = reader.ReadSingle();
        }

        /// <summary>
        /// Returns true only when every one of the six readings passes Util.IsApproximatelyEqual
        /// against zero with the same tolerance; a single nonzero axis makes it false.
        /// </summary>
        public bool IsDropout()
        {
            // This tolerance is far tighter than the 1e-30 used by Attitude.IsDropout.
            double eps = 2.802596928649634e-44;

            bool res_X = Calvarex.ObdeNo.Common.Util.IsApproximatelyEqual(magnetometer_x, 0.0, eps);
            bool res_Y = Calvarex.ObdeNo.Common.Util.IsApproximatelyEqual(magnetometer_y, 0.0, eps);
            bool res_Z = Calvarex.ObdeNo.Common.Util.IsApproximatelyEqual(magnetometer_z, 0.0, eps);
            bool resGyroX = Calvarex.ObdeNo.Common.Util.IsApproximatelyEqual(gyroscope_x, 0.0, eps);
            bool resGyroY = Calvarex.ObdeNo.Common.Util.IsApproximatelyEqual(gyroscope_y, 0.0, eps);
            bool resGyroZ = Calvarex.ObdeNo.Common.Util.IsApproximatelyEqual(gyroscope_z, 0.0, eps);

            return res_X && res_Y && res_Z && resGyroX && resGyroY && resGyroZ;

        }

        #region Gyro conversions
        // from radians/sec to degrees/sec:
        public static double degreesSec(double radiansSec)
        {
            // Scales by 180/pi, so pi rad/s gives 180 deg/s, the same result as degrees below.
            return radiansSec * (180.0 / 3.1415926535897932384626433832795);
        }

        #endregion
        #region Magnetic conversions

        internal static double degrees(double radians)
        {
            return (radians) * 180.0 / 3.1415926535897932384626433832795;
            
        }

        internal static double radians(double degrees)
        {
            return (degrees) * 3.1415926535897932384626433832795 / 180.0;
        }

        #endregion
    }
}
