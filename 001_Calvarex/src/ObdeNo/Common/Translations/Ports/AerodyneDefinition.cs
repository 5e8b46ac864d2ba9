/*
 * Describes the parameter layout of one data-acquisition port type for two helicopter models,
 * chosen by the inherited AircraftType. SetupParameters rebuilds Parameters from scratch for the
 * chosen model. TranslationTemplate.Deserialize calls SetupParameters before reading Parameters
 * and turns each entry into a translation keyed by PREFIX plus the parameter index. Until
 * SetupParameters runs, the list is empty.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Calvarex.ObdeNo.Common.Translations.Ports
{
    public class AerodyneDefinition : PortDefinition
    {
        public const string IDENTIFIER = "AERODYNE_DAU";
        public const string PREFIX = "AERODYNE_DAU_";

        public const int BELL_212_214 = 0;
        public const int AS350B2 = 1;
        /// <summary>
        /// These aliases reuse the two model values, so AircraftType 0 selects the Bell 212/214
        /// layout and 1 the AS350B2 layout, whichever name is used.
        /// </summary>
        public const int ARRODYNE_BELL_429 = BELL_212_214, ARRODYNE_AS350_B2 = AS350B2;

        /// <summary>
        /// Display names indexed by the model constants: index 0 is Bell 212/214 and index 1 is
        /// AS350B2. The array is left out of JSON.
        /// </summary>
        [JsonIgnore]
        public string[] AircraftNames = new string[] { "Bell 212/214", "AS350B2" };

        private List<DynamicParameter> mParameters = new List<DynamicParameter>();

        public AerodyneDefinition() : base(IDENTIFIER)
        {
            GroupName = "Aerodyne DAU";
        }

        public override string Prefix
        {
            get { return PREFIX; }
        }

        public override void SetupParameters()
        {
            // Clearing first means repeated calls give the same list rather than appending
            // duplicates. Any AircraftType other than 0 or 1 leaves the list empty, so this port
            // adds no translations.
            Parameters.Clear();

            if (AircraftType == AS350B2)
            {
                Parameters.Add(new DynamicParameter(0, "Altitude", 1, "ft", 0.0, 20000.0));
                Parameters.Add(new DynamicParameter(1, "T4", 2, "°C", -50.0, 1000.0));
                Parameters.Add(new DynamicParameter(2, "Torque", 3, "%", 0.0, 110.0));
                Parameters.Add(new DynamicParameter(3, "OAT", 4, "°C", -50.0, 60.0));
                Parameters.Add(new DynamicParameter(4, "Bus Voltage", 5, "V", 0.0, 35.0));
                Parameters.Add(new DynamicParameter(5, "NG", 6, "%", 0.0, 110.0));
                Parameters.Add(new DynamicParameter(6, "NTL", 7, "%", 0.0, 110.0));
                Parameters.Add(new DynamicParameter(7, "Rotor RPM (NR)", 9, "rpm", 0.0, 450.0));
            }

            // This is a separate if rather than an else, but the two model values differ, so at
            // most one block runs.
            if (AircraftType == BELL_212_214)
            {
                Parameters.Add(new DynamicParameter(0, "Altitude", 1, "ft", 0.0, 20000.0));
                Parameters.Add(new DynamicParameter(1, "Eng1 Torque", 2, "%", 0.0, 110.0));
                Parameters.Add(new DynamicParameter(2, "Eng2 Torque", 3, "%", 0.0, 110.0));
                Parameters.Add(new DynamicParameter(3, "Eng1 ITT", 4, "°C", 0.0, 1000.0));
                Parameters.Add(new DynamicParameter(4, "Eng2 ITT", 5, "°C", 0.0, 1000.0));
                Parameters.Add(new DynamicParameter(5, "OAT", 6, "°C", -50.0, 60.0));
                Parameters.Add(new DynamicParameter(6, "Bus Voltage", 7, "V", 0.0, 35.0));
                Parameters.Add(new DynamicParameter(7, "Eng1 N1", 8, "%", 0.0, 110.0));
                Parameters.Add(new DynamicParameter(8, "Eng2 N1", 9, "%", 0.0, 110.0));
                Parameters.Add(new DynamicParameter(9, "Eng1 N2", 10, "%", 0.0, 110.0));
                Parameters.Add(new DynamicParameter(10, "Eng2 N2", 11, "%", 0.0, 110.0));
                Parameters.Add(new DynamicParameter(11, "Rotor RPM (NR)", 12, "%", 0.0, 110.0));
                Parameters.Add(new DynamicParameter(12, "Total Torque", 15, "%", 0.0, 110.0));
            }
        }

        public override List<DynamicParameter> Parameters
        {
            get { return mParameters; }
        }
    }
}
