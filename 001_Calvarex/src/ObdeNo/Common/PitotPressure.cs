namespace Calvarex.ObdeNo.Common
{
    using System;
    using System.IO;

    /// <summary>
    /// the pitot pressure records are in mili bars.
    /// </summary>
    public class PitotPressure : ION100Log
    {
        public short instantaneous;
        public short temperature;
        public short filtered;
        /// <summary>
        /// raw is neither read nor written and stays zero after deserialization.
        /// </summary>
        public short raw;
        public short filtered_mPsi;
        public short instantaneous_mPsi;

        /// <summary>
        /// Do nothing constructor for serialization
        /// </summary>
        public PitotPressure()
        { }

        /// <summary>
        /// Create an stats record from a prepared binary reader
        /// </summary>
        /// <param name="reader">The binary reader preset to the position in the byte array for the stats record</param>
        public PitotPressure(BinaryReader reader)
            : base(reader)
        {
            // filtered is read first although it is declared second; the stream order is the one
            // Write uses.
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
        /// Zero input gives 0 knots; input below -1470 makes the base negative, so the power and
        /// then the result are NaN.
        /// </summary>
        public static double PitotKnots(short pitot)
        {
            double P0 = 1470; // standard pressure (1013 in hbar)
            double KnotOS = 661.0; // knots at sea level

            double exp = (2.0 / 7.0);

            double result = (pitot / P0) + 1.0;

            result = Math.Pow(result, exp) - 1.0;

            result = result * 5.0;

            result = KnotOS * Math.Sqrt(result);

            // The result is narrowed to float, so precision is lost even though double is
            // returned.
            return (float)result;
        }


        public static double AirspeedFromPressurePsi(double psi)
        {
            // mB is the same as hPa.
            psi = psi * 100;
            double P0 = 1470; // standard pressure (1013 in hbar)
            double KnotOS = 661.0; // knots at sea level

            double exp = (2.0 / 7.0);

            double result = (psi / P0) + 1.0;

            result = Math.Pow(result, exp) - 1.0;

            result = result * 5.0;

            result = KnotOS * Math.Sqrt(result);

            return (float)result;
        }

        public static double PressurePsiFromAirspeed(double knots)
        {
            double psi;
            double P0 = 1470.0;
            double Kos = 661.0;
            double exp = (2.0 / 7.0);

            double val = 0.0;

            // Non-positive speeds leave val at zero, so they all map to a pressure of 0.
            if (knots > 0.0)
            {
                val = Math.Pow(knots / Kos, 2);
                val = val / 5.0;
            }
            // 1/exp is 3.5, undoing the 2/7 power used in AirspeedFromPressurePsi.
            val = Math.Pow(val + 1.0, 1.0 / exp);
            val -= 1.0;
            psi = P0 * val;
            psi /= 100.0; // Convert into Psi

            return psi;
        }
    }
}
