/*
 * Abstract base for port definitions read from JSON. port_type records the identifier each
 * subclass passes to the constructor, each subclass supplies its own parameter list, and
 * SetupParameters is an empty hook. DynamicParameter holds one parameter's index, name, offset,
 * units, minimum and maximum.
 */
using System;
using System.Collections.Generic;
using Calvarex.ObdeNo.Common.Loading;
using Calvarex.ObdeNo.Common.Output;
using Newtonsoft.Json;

namespace Calvarex.ObdeNo.Common.Translations.Ports
{
    public abstract class PortDefinition
    {
        public const string PREFIX = "Unspecified";

        [JsonProperty("port_type")]
        public string PortType = "";

        /// <summary>
        /// Starts as the constant PREFIX, not the virtual Prefix, so a subclass that overrides
        /// Prefix does not change this default.
        /// </summary>
        [JsonProperty("group_name")]
        public string GroupName = PREFIX;

        [JsonProperty("aircraft_type")]
        public int AircraftType;

        /// <summary>
        /// Not serialized; each subclass builds the list itself.
        /// </summary>
        [JsonIgnore]
        public abstract List<DynamicParameter> Parameters { get; }

        protected PortDefinition(string identifier)
        {
            PortType = identifier;
        }

        [JsonIgnore]
        public virtual string Prefix { get { return PREFIX; } }

        public virtual void SetupParameters()
        {
        }

        public class DynamicParameter
        {
            public int Index;
            public string Name;
            public int Offset;
            public string Units;
            public double Min;
            public double Max;

            public DynamicParameter(int index, string name, int offset, string units, double min, double max)
            {
                Index = index;
                Name = name;
                Offset = offset;
                Units = units;
                Min = min;
                Max = max;
            }
        }
    }
}
