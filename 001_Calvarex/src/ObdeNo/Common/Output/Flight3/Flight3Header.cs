/*
 * JSON metadata written into the flight3 file header: the exported time range and the numeric id
 * each translation key gets in the binary blocks.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Calvarex.ObdeNo.Common.Output.Flight3
{
    public class Flight3Header
    {
        [JsonProperty(PropertyName = "start")]
        public long StartUTC;

        [JsonProperty(PropertyName = "end")]
        public long EndUTC;

        [JsonProperty(PropertyName = "idLookup")]
        public Dictionary<string, int> IdLookup = new Dictionary<string, int>();
    }
}
