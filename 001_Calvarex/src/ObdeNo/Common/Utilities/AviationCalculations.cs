using System;
using System.IO.Compression;
using Calvarex.ObdeNo.Common.REST;
using Calvarex.ObdeNo.Common.Output;
using Calvarex.ObdeNo.Common.Utilities.LibraryManagement;
using Calvarex.ObdeNo.Common.Utilities;
using Newtonsoft.Json;

namespace Calvarex.ObdeNo.Common.Utilities
{
    /// <summary>
    /// Provides methods for calculating values as they relate to aviation.
    /// </summary>
    public class AviationCalculations
    {
        /// <summary>
        /// Convert pitot pressure to airspeed (Knots)
        /// </summary>
        /// <param name="psi">pitot pressure in PSI</param>
        /// <returns>airspeed in knots</returns>
        public static double PitotPressureToKnots(double psi)
        {
            double seaLevelPressure = 14.7;         // Standard sea level pressure in PSI
            double speedOfSound = 661;              // Speed of sound at sea level in knots
            double exp = 2.0 / 7.0;                 // Compressible formula V = a0 * sqrt [ 5{ [(Pt / Ps) + 1]^(2/7) - 1 } ]

            // Example: 1 psi gives a ratio of about 1.068, which works out to roughly 59 knots. 0
            // psi gives 0.
            double ratio = (psi / seaLevelPressure) + 1;
            ratio = Math.Pow(ratio, exp) - 1;
            ratio *= 5;
            ratio = speedOfSound * Math.Sqrt(ratio);
            return ratio;
        }

        /// <summary>
        /// Standard-atmosphere barometric formula. 14.7 psi gives 0 ft, and lower pressure gives
        /// higher altitude. Zero or negative psi yields a non-finite double before the int cast.
        /// </summary>
        public static int StaticPressureToFeet(double psi)
        {
            double ratio = Math.Log(psi / 14.7) / 5.258;
            ratio = (1 - Math.Pow(Math.E, ratio)) / 0.0000068756;
            return (int)ratio;
        }
    }
}
