/*
 * Per-parameter settings for CDF export, read from JSON; the DefaultValue attributes repeat the
 * field initialisers so Json.NET's default-value handling agrees with them.
 */
using System.ComponentModel;
using Newtonsoft.Json;

namespace Calvarex.ObdeNo.Common.Translations.Export
{
    public class CDFExportParameterOptions
    {
        [JsonProperty("enabled"), DefaultValue(false)]
        public bool Enabled;

        [JsonProperty("channel_name")]
        public string ChannelName;

        [JsonProperty("channel_number"), DefaultValue(0)]
        public int? ChannelNumber = 0;

        [JsonProperty("data_type"), DefaultValue("Float")]
        public string DataType = "Float";
    }
}
