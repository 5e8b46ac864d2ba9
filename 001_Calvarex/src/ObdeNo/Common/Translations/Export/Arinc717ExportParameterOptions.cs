/*
 * Per-parameter settings for ARINC 717 export, read from JSON. They cover whether the parameter is
 * exported, an offset and a scale (default 1.0), a data type named by one of the three constants,
 * a bit width (default 12), a sample rate, and the list of words the value is placed in.
 */
using System;
using System.Collections.Generic;
using Calvarex.ObdeNo.Common;
using Calvarex.ObdeNo.Common.Output;
using Calvarex.ObdeNo.Common.Utilities;
using Newtonsoft.Json;

namespace Calvarex.ObdeNo.Common.Translations.Export
{
    public class Arinc717ExportParameterOptions
    {
        [JsonIgnore]
        public const string Int = "Int";
        [JsonIgnore]
        public const string UInt = "UInt";
        [JsonIgnore]
        public const string Float = "Float";
        [JsonProperty("enabled")]
        public bool Enabled;
        [JsonProperty("offset")]
        public double Offset;
        [JsonProperty("scale")]
        public double Scale = 1.0;
        /// <summary>
        /// The default matches the UInt constant; the constants themselves are not serialized.
        /// </summary>
        [JsonProperty("data_type")]
        public String DataType = "UInt";
        [JsonProperty("bit_count")]
        public int BitCount = 12;
        [JsonProperty("sample_rate")] 
        public int SampleRate = 1;

        [JsonProperty("words")]
        public List<Arinc717ExportWord> Words = new List<Arinc717ExportWord>();

        [JsonProperty("signed")]
        [Obsolete]
        public bool Signed;
    }
}
