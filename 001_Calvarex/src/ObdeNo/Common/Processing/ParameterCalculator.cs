using System.Collections.Generic;
using System;
using Calvarex.ObdeNo.Common.Output;
using Calvarex.ObdeNo.Common.Translations;

namespace Calvarex.ObdeNo.Common.Processing
{
    /// <summary>
    /// Derives pitot pressure, static pressure, EAS and TAS from the key parameters named in the
    /// translation template; each output is produced only when the template enables it.
    /// </summary>
    public class ParameterCalculator
    {
        private TranslationTemplate mTemplate;

        // Constructor for ParameterCalculator
        public ParameterCalculator(TranslationTemplate template)
        {
            mTemplate = template;
        }

        // Method to calculate parameters for the FlightData
        public void Calculate(FlightData data) {
            // Calculate certain parameters if the Translation Template calls for it
            if (mTemplate.CalculatedParameters.PitotPressure) {
                // The four calculations are independent ifs, so any combination can run; each
                // writes its own CALCULATED_* list and does not read the others.
                CalculatePitotPressure(data);
            } if (mTemplate.CalculatedParameters.StaticPressure) {
                CalculateStaticPressure(data);
            } if (mTemplate.CalculatedParameters.EAS) {
                CalculateEquivalentAirspeed(data);
            } if (mTemplate.CalculatedParameters.TAS) {
                CalculateTrueAirspeed(data);
            }
        }
        
        // Checks if the given key parameter exists in the FlightData
        private bool ContainsKeyParameter(string keyParameter, FlightData data) {
            // A key parameter counts as present only when the template maps it and the flight data
            // holds a channel under the mapped name.
            if (!mTemplate.KeyParameters.ContainsKey(keyParameter))
                return false;
            else if (!data.Data.ContainsKey(mTemplate.KeyParameters[keyParameter]))
                return false;

            return true;
        }
        /* Constructing the pitot pressure, keep higher resolution for pitot's sake.
         *  Start with Dynamic Pressure in Hg, using an equation derived from the
         *  standard calibration table from a well-used pitot tube. This equation
         *  corresponds to the speed of sound at sea level, which is approximately
         *  correct in the range we are interested in. */
        private void CalculatePitotPressure(FlightData data) {
            // Ensure FlightData contains airspeed and pressure altitude data
            if (!ContainsKeyParameter("IAS", data) || !ContainsKeyParameter("PressureAltitude", data))
                return;

            // Assigning a new list replaces any earlier result, so calling Calculate twice does
            // not duplicate samples.
            data.Data["CALCULATED_PITOT_PRESSURE"] = new List<DataPair>();

            // Loop through calculating pitot pressure for each data pair of airspeed and 
            // pressure altitude
            for (int i = 0; i < data.Data[mTemplate.KeyParameters["PressureAltitude"]].Count; i++) {
                // The loop is driven by the pressure altitude count and indexes IAS by the same
                // position, so both channels must be sampled in step and IAS must have at least as
                // many entries.
                long time = data.Data[mTemplate.KeyParameters["PressureAltitude"]][i].timestamp;
                double pressureAltitude = data.Data[mTemplate.KeyParameters["PressureAltitude"]][i].value;

                double dynamicPressure = PitotPressure.PressurePsiFromAirspeed(data.Data[mTemplate.KeyParameters["IAS"]][i].value);
                double staticPres = StaticPressure.PressurePsiFromAltitude(pressureAltitude);

                // The static and dynamic pressures come back in psi; 2.036254 scales the sum the
                // same way the static pressure output is scaled.
                double pitotPressure = ((dynamicPressure + staticPres) * 2.036254);
                data.Data["CALCULATED_PITOT_PRESSURE"].Add(new DataPair(time, pitotPressure));
            }
        }

        /// <summary>
        /// Calculates the estimated static pressure based on pressure altitude
        /// </summary>
        /// <param name="data"></param>
        private void CalculateStaticPressure(FlightData data)
        {
            // Ensure FlightData cantains pressure altitude data
            if(!ContainsKeyParameter("PressureAltitude", data))
                return;

            data.Data["CALCULATED_STATIC_PRESSURE"] = new List<DataPair>();

            // Loop through calculating static pressure for all pressure altitude data pairs
            foreach (DataPair pair in data.Data[mTemplate.KeyParameters["PressureAltitude"]])
            {
                // Same psi-to-output scaling as the pitot pressure, so both calculated pressures
                // share one unit.
                double sPressure = StaticPressure.PressurePsiFromAltitude(pair.value) * 2.036254;
                data.Data["CALCULATED_STATIC_PRESSURE"].Add(new DataPair(pair.timestamp, sPressure));
            }
        }
        
        /// <summary>
        /// Calculates equivalent airspeed based off pressure altitude and IAS. Note,
        /// equivalent airspeed is defined as the TAS adjusted to sea level atmospheric
        /// pressure.
        /// </summary>
        /// <param name="data">The flight data to calculate the parameter for</param>
        private void CalculateEquivalentAirspeed(FlightData data)
        {
            // Ensure FlightData contains pressure altitude and airspeed data
            if (!ContainsKeyParameter("PressureAltitude", data) || !ContainsKeyParameter("IAS", data))
                return;

            data.Data["CALCULATED_EAS"] = new List<DataPair>();

            // Loop through calculating equivalent airspeed for each data pair of airspeed and 
            // pressure altitude
            for (int i = 0; i < data.Data[mTemplate.KeyParameters["PressureAltitude"]].Count; i++)
            {
                // Pairs samples by index, so pressure altitude and IAS must share timestamps; the
                // pressure altitude timestamp is the one stored.
                long time = data.Data[mTemplate.KeyParameters["PressureAltitude"]][i].timestamp;
                double pressureAltitude = data.Data[mTemplate.KeyParameters["PressureAltitude"]][i].value;
                double ias = data.Data[mTemplate.KeyParameters["IAS"]][i].value;

                // The nullable overload only returns null for null inputs, and both inputs here
                // are plain doubles, so the cast does not throw.
                double equivalentValue = (double)CalculateEquivalentAirspeed(pressureAltitude, ias);
                data.Data["CALCULATED_EAS"].Add(new DataPair(time, equivalentValue));
            }
        }

        /// <summary>
        /// Calculates true airspeed from IAS, pressure altitude and outside air temperature.
        /// </summary>
        /// <param name="data">The flight data to calculate the parameter for</param>
        private void CalculateTrueAirspeed(FlightData data) {
            if (!ContainsKeyParameter("IAS", data) || !ContainsKeyParameter("PressureAltitude", data)
                || !ContainsKeyParameter("OAT", data))
                return;

            data.Data["CALCULATED_TAS"] = new List<DataPair>();

            // OAT is indexed by the pressure altitude position as well, so all three channels must
            // line up sample for sample.
            for (int i = 0; i < data.Data[mTemplate.KeyParameters["PressureAltitude"]].Count; i++) {
                long time = data.Data[mTemplate.KeyParameters["PressureAltitude"]][i].timestamp;
                double pressureAltitude = data.Data[mTemplate.KeyParameters["PressureAltitude"]][i].value;
                double ias = data.Data[mTemplate.KeyParameters["IAS"]][i].value;
                double oat = data.Data[mTemplate.KeyParameters["OAT"]][i].value;

                double trueAirspeed = (double)CalculateTrueAirspeed(pressureAltitude, ias, oat);
                data.Data["CALCULATED_TAS"].Add(new DataPair(time, trueAirspeed));
            }
        }
        
        /// <summary>
        /// Resamples the inputs to a common rate so index i means the same instant in every list,
        /// then writes the results into a section named after the rate.
        /// </summary>
        public void Calculate(FlightData2 data, int rateHz) {
            List<double?> ias = null;
            List<double?> pressureAltitude = null;
            List<double?> oat = null;

            // IAS is resampled only when some enabled output needs it, which saves work and leaves
            // it null otherwise.
            if (mTemplate.CalculatedParameters.PitotPressure || mTemplate.CalculatedParameters.EAS || mTemplate.CalculatedParameters.TAS) {
                if (mTemplate.KeyParameters.ContainsKey("IAS")) {
                    ias = data.Resample(mTemplate.KeyParameters["IAS"], rateHz);
                }
            }

            if (mTemplate.CalculatedParameters.PitotPressure || mTemplate.CalculatedParameters.StaticPressure || mTemplate.CalculatedParameters.EAS || mTemplate.CalculatedParameters.TAS) {
                if (mTemplate.KeyParameters.ContainsKey("PressureAltitude")) {
                    pressureAltitude = data.Resample(mTemplate.KeyParameters["PressureAltitude"], rateHz);
                }
            }

            if (mTemplate.CalculatedParameters.TAS && mTemplate.KeyParameters.ContainsKey("OAT")) {
                oat = data.Resample(mTemplate.KeyParameters["OAT"], rateHz);
            }

            string sectionName = "calculated-" + rateHz.ToString() + "Hz";

            // Milliseconds between samples; at 4 Hz this is 250.0, so sample 3 lands at BaseTime +
            // 750.
            double timeStep = 1000.0 / rateHz;

            // Only lists that were actually resampled limit the loop; the shortest one sets the
            // count so every index is valid in all of them.
            int minSize = Int32.MaxValue;
            minSize = ias != null && ias.Count < minSize ? ias.Count : minSize;
            minSize = pressureAltitude != null && pressureAltitude.Count < minSize ? pressureAltitude.Count : minSize;
            minSize = oat != null && oat.Count < minSize ? oat.Count : minSize;
            // No input was resampled, so nothing is calculated.
            if (minSize == Int32.MaxValue) {
                minSize = 0;
            }

            for (int i = 0; i < minSize; ++i) {
                // The product is truncated to whole milliseconds; at 3 Hz sample 1 lands at
                // BaseTime + 333.
                long timestamp = data.BaseTime + (long)(i * timeStep);

                // Each output also checks that its inputs exist, since an enabled output can lack
                // a mapped key parameter.
                if (mTemplate.CalculatedParameters.PitotPressure && ias != null && pressureAltitude != null) {
                    data.AddValue(sectionName, "CALCULATED_PITOT_PRESSURE", timestamp, 
                        CalulatePitotPressure(pressureAltitude[i], ias[i]));
                }

                if (mTemplate.CalculatedParameters.StaticPressure && pressureAltitude != null) {
                    data.AddValue(sectionName, "CALCULATED_STATIC_PRESSURE", 
                        timestamp, CalculateStaticPressure(pressureAltitude[i]));
                }

                if (mTemplate.CalculatedParameters.EAS && ias != null && pressureAltitude != null) {
                    data.AddValue(sectionName, "CALCULATED_EAS",
                        timestamp, CalculateEquivalentAirspeed(pressureAltitude[i], ias[i]));
                }

                if (mTemplate.CalculatedParameters.TAS && ias != null && pressureAltitude != null && oat != null) {
                    data.AddValue(sectionName, "CALCULATED_TAS",
                        timestamp, CalculateTrueAirspeed(pressureAltitude[i], ias[i], oat[i]));
                }
            }
        }

        /* Constructing the pitot pressure, keep higher resolution for pitot's sake.
         *  Start with Dynamic Pressure in Hg, using an equation derived from the
         *  standard calibration table from a well-used pitot tube. This equation
         *  corresponds to the speed of sound at sea level, which is approximately
         *  correct in the range we are interested in. */
        private double? CalulatePitotPressure(double? pressureAltitude, double? ias) {
            // A gap in either input gives a null sample instead of a made-up value.
            if (!pressureAltitude.HasValue || !ias.HasValue) {
                return null;
            }

            double dynamicPressure = PitotPressure.PressurePsiFromAirspeed((double)ias);
            double staticPres = StaticPressure.PressurePsiFromAltitude((double)pressureAltitude);

            return (dynamicPressure + staticPres) * 2.036254;
        }

        /// <summary>
        /// Calculates the estimated static pressure based on pressure altitude
        /// </summary>
        /// <param name="pressureAltitude"></param>
        private double? CalculateStaticPressure(double? pressureAltitude) {
            if (!pressureAltitude.HasValue) {
                return null;
            }

            return StaticPressure.PressurePsiFromAltitude((double)pressureAltitude) * 2.036254;
        }

        /// <summary>
        /// Calculates equivalent airspeed based off pressure altitude and IAS. Note,
        /// equivalent airspeed is defined as the TAS adjusted to sea level atmospheric
        /// pressure.
        /// </summary>
        /// <param name="pressureAltitude">The pressure altitude</param>
        /// <param name="ias">The indicated airspeed</param>
        private double? CalculateEquivalentAirspeed(double? pressureAltitude, double? ias) {
            if (!pressureAltitude.HasValue || !ias.HasValue) {
                return null;
            }

            // Multiplying by 144 turns psi into pounds per square foot; 2116.22 is sea-level
            // pressure in the same unit, so the pressure ratio has no unit.
            double dynamicPressure = PitotPressure.PressurePsiFromAirspeed((double)ias) * 144;
            double staticPressure = StaticPressure.PressurePsiFromAltitude((double)pressureAltitude) * 144;

            // Compressible-flow formula: with dynamic pressure qc, static pressure p and p0 =
            // 2116.22, EAS = 661.74 * sqrt(5 * p/p0 * ((qc/p + 1)^(2/7) - 1)); when qc is 0 the
            // result is 0.
            return 661.74 * Math.Sqrt(5 * staticPressure / 2116.22 * (Math.Pow((dynamicPressure / staticPressure) + 1, 2.0 / 7) - 1));
        }

        /// <summary>
        /// Calculates true airspeed by correcting IAS for the air density derived from
        /// pressure altitude and outside air temperature.
        /// </summary>
        /// <param name="pressureAltitude">The pressure altitude</param>
        /// <param name="ias">The indicated airspeed</param>
        /// <param name="oat">The outside air temperature in Celsius</param>
        private double? CalculateTrueAirspeed(double? pressureAltitude, double? ias, double? oat) {
            if (!pressureAltitude.HasValue || !ias.HasValue || !oat.HasValue) {
                return null;
            }

            double dynamicPressure = PitotPressure.PressurePsiFromAirspeed((double)ias);
            // The psi pressure is turned into pascals by 6894.75, and the ideal gas law with R =
            // 287.058 and OAT in kelvin gives density in kg/m3.
            double density = StaticPressure.PressurePsiFromAltitude((double)pressureAltitude) * 6894.75 / (287.058 * ((double)oat + 273.15));

            double? tas = ias;

            // The ratio of 1.225, sea-level density, to the local density scales IAS; at sea-level
            // density the factor is 1 and TAS equals IAS.
            double sqrt = Math.Sqrt(1.225 / density);
            return tas.HasValue ? (double?)(tas.GetValueOrDefault() * sqrt) : null;
        }

        private double FarenheightFromCelsius(double celsius)
        {
            return (celsius * 1.8) + 32;
        }
    }
}
