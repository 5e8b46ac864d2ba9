namespace Calvarex.ObdeNo.Common
{
    using System;
    using System.IO;

    /// <summary>
    /// static pressure records are in inches of mercury corrected to International standard atmosphere of 29.92 inHg
    /// </summary>
    public class StaticPressure : ION100Log
    {
        /// <summary>
        /// raw is never read or written, so it stays zero after reading and is not round-tripped.
        /// </summary>
        public short filtered;
        public short instantaneous;
        public short temperature;
        public short raw;
        public short filtered_mPsi;
        public short instantaneous_mPsi;

        /// <summary>
        /// Do nothing constructor for serialization
        /// </summary>
        public StaticPressure()
        { }

        /// <summary>
        /// Create an stats record from a prepared binary reader
        /// </summary>
        /// <param name="reader">The binary reader preset to the position in the byte array for the stats record</param>
        public StaticPressure(BinaryReader reader)
            : base(reader)
        {
            this.filtered = reader.ReadInt16();
            this.instantaneous = reader.ReadInt16();
            this.temperature = reader.ReadInt16();
            this.filtered_mPsi = reader.ReadInt16();
            this.instantaneous_mPsi = reader.ReadInt16();
        }

        internal override void Write(System.IO.BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write(this.filtered);
            writer.Write(this.instantaneous);
            writer.Write(this.temperature);
            writer.Write(this.filtered_mPsi);
            writer.Write(this.instantaneous_mPsi);
        }

        /// <summary>
        /// Uses P0 of 1470 with exponent 1/5.258; a reading equal to 1470 gives log 0 and altitude
        /// 0, and a zero or negative reading makes the logarithm undefined.
        /// </summary>
        public static double StaticAltitude(short press)
        {
            // static means that it is the altitude that obtains when at a particular operating airspeed with no thrust applied (idling)
            var P0 = 1470.0;
            var R = 6.8756e-6;
            var m = 5.258;
            // if cold conditions then we need use another equation another equation HP = H - (T - Tisa)/a where a is 1.98 for C and 2.7 for F
            double altitude = Math.Log((press / P0)) / m;

            altitude = (1.0 - Math.Pow(Math.E, altitude)) / R;

            // The cast to int drops the fractional feet before the value is widened back to
            // double.
            return (int)altitude;
        }

        /// <summary>
        /// The input is multiplied by 100 before the 1470 reference is applied, so 14.70 gives
        /// altitude 0.
        /// </summary>
        public static double AltitudeFromPressurePsi(double psi)
        {
            // psi into inHg
            double inHg = psi * 100;
            var P0 = 1470.0;
            var R = 6.8756e-6;
            var m = 5.258;

            double altitude = Math.Log((inHg / P0)) / m;
            altitude = (1.0 - Math.Pow(Math.E, altitude)) / R;

            return altitude;
        }

        /// <summary>
        /// Inverse of AltitudeFromPressurePsi: altitude 0 gives 1470 divided by 100, which is
        /// 14.70.
        /// </summary>
        public static double PressurePsiFromAltitude(double altitudeFeet)
        {
            var P0 = 1470.0;
            var R = 6.8756e-6;
            var m = 5.258;
            double inHg = altitudeFeet * R;

            // Dividing by Math.Log(Math.E) is dividing by 1, so this is (1 - h*R) raised to m;
            // heights above 1/R make the base negative and the result NaN.
            inHg = (Math.Exp(Math.Log(1.0 - inHg) / Math.Log(Math.E) * m)) * P0;
            inHg /= 100.0;
            return inHg;
        }
    }
}
