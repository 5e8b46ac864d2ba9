/*
 * Parameter layout for a second port type that supports one model, AS350B2, as AircraftType 0.
 * SetupParameters clears and refills Parameters, which is left out of JSON and rebuilt when a
 * template is deserialized. Each entry becomes a translation keyed by PREFIX plus its index.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Calvarex.ObdeNo.Common.Translations.Ports
{
    public class ETM1000Definition : PortDefinition
    {
        public const string IDENTIFIER = "AKV_ETM1000";
        public const string PREFIX = "AKV_ETM1000_";

        public const int AS350B2 = 0;

        [JsonIgnore]
        public string[] AircraftNames = new string[] { "AS350B2" };

        private List<DynamicParameter> mParameters = new List<DynamicParameter>();

        public ETM1000Definition() : base(IDENTIFIER)
        {
            GroupName = "AKV ETM1000";
        }

        public override string Prefix
        {
            get { return PREFIX; }
        }

        public override void SetupParameters()
        {
            // Any AircraftType other than 0 leaves the list empty after this clear, so the port
            // contributes no translations.
            Parameters.Clear();

            // Here AS350B2 is 0, while AerodyneDefinition uses 1 for the same model, so the
            // meaning of a stored AircraftType depends on the port class.
            if (AircraftType == AS350B2)
            {
                Parameters.Add(new DynamicParameter(0, "Pressure Altitude", 14, "ft", 0.0, 20000.0));
                Parameters.Add(new DynamicParameter(1, "T4", 7, "°C", -50.0, 1000.0));
                Parameters.Add(new DynamicParameter(2, "Torque", 2, "%", 0.0, 110.0));
                Parameters.Add(new DynamicParameter(3, "OAT", 16, "°C", -50.0, 60.0));
                Parameters.Add(new DynamicParameter(4, "NG", 8, "%", 0.0, 110.0));
                Parameters.Add(new DynamicParameter(5, "NTL %", 10, "%", 0.0, 110.0));
                Parameters.Add(new DynamicParameter(6, "NR", 13, "rpm", 0.0, 450.0));
                Parameters.Add(new DynamicParameter(7, "NTL RPM", 11, "rpm", 0.0, 450.0));
            }
        }

        [JsonIgnore]
        public override List<DynamicParameter> Parameters
        {
            get { return mParameters; }
        }
    }
}
