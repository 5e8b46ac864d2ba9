namespace Calvarex.ObdeNo.Common
{
    using System;
    using System.IO;

    /// <summary>
    /// Attitude records all units are in degrees
    /// </summary>
    public class Attitude : ION100Log
    {
        public float yaw;
        public float pitch;
        public float roll;
        public float accel_x;
        public float accel_y;
        public float accel_z;

        /// <summary>
        /// Do nothing constructor for serialization
        /// </summary>
        public Attitude()
        { }

        /// <summary>
        /// Create an stats record from a prepared binary reader
        /// </summary>
        /// <param name="reader">The binary reader preset to the position in the byte array for the stats record</param>
        public Attitude(BinaryReader reader)
            : base(reader)
        {
            // Each value is four bytes read as a float, in the order Write emits them.
            this.yaw = BitConverter.ToSingle(reader.ReadBytes(4), 0);
            this.pitch = BitConverter.ToSingle(reader.ReadBytes(4), 0);
            this.roll = BitConverter.ToSingle(reader.ReadBytes(4), 0);
            this.accel_x = BitConverter.ToSingle(reader.ReadBytes(4), 0);
            this.accel_y = BitConverter.ToSingle(reader.ReadBytes(4), 0);
            this.accel_z = BitConverter.ToSingle(reader.ReadBytes(4), 0);
        }

        /// <summary>
        /// Serialize the information in this class to a file
        /// </summary>
        /// <param name="writer">The binary writer to use to write the information in this class to the byte stream</param>
        internal override void Write(System.IO.BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write(this.yaw);
            writer.Write(this.pitch);
            writer.Write(this.roll);
            writer.Write(this.accel_x);
            writer.Write(this.accel_y);
            writer.Write(this.accel_z);
        }

        /// <summary>
        /// A record counts as a dropout only when all six values are within 1e-30 of zero; one
        /// nonzero value, even a small real reading, makes it valid.
        /// </summary>
        public bool IsDropout()
        {
            double eps = 1e-30;
            bool res_yaw = Calvarex.ObdeNo.Common.Util.IsApproximatelyEqual(yaw, 0.0, eps);
            bool res_pitch = Calvarex.ObdeNo.Common.Util.IsApproximatelyEqual(pitch, 0.0, eps);
            bool res_roll = Calvarex.ObdeNo.Common.Util.IsApproximatelyEqual(roll, 0.0, eps);
            bool res_accel_x = Calvarex.ObdeNo.Common.Util.IsApproximatelyEqual(accel_x, 0.0, eps);
            bool res_accel_y = Calvarex.ObdeNo.Common.Util.IsApproximatelyEqual(accel_y, 0.0, eps);
            bool res_accel_z = Calvarex.ObdeNo.Common.Util.IsApproximatelyEqual(accel_z, 0.0, eps);

            return res_yaw && res_pitch && res_roll && res_accel_x && res_accel_y && res_accel_z;

        }

        /// <summary>
        /// Divides by 9.80655, so 19.6131 returns 2.0.
        /// </summary>
        internal static double g(double msecsq) {
            return msecsq / 9.80655;
        }
    }
}
