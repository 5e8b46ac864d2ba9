/*
 * Switches for CSV export, read from JSON. CalvarexLongFormat defaults to DECIMAL_DEGREES, the
 * first member, and Json.NET writes enums as numbers by default, so member order matters.
 */
using Newtonsoft.Json;

namespace Calvarex.ObdeNo.Common.Translations.Export
{
    public class CSVExportOptions
    {
        [JsonProperty("discrete_as_binary")]
        public bool DiscreteAsBinary;

        [JsonProperty("no_special_symbols")]
        public bool NoSpecialSymbols;

        [JsonProperty("pressure_in_inHg")]
        public bool PressureInHg;

        [JsonProperty("calvarex_long_format")]
        public CalvarexLongFormatTypes CalvarexLongFormat;

        public enum CalvarexLongFormatTypes
        {
            DECIMAL_DEGREES,
            DECIMAL_MINUTES,
            DMS
        }
    }
}
