/*
 * Plain data object that Newtonsoft.Json reads from and writes to JSON, with each property bound
 * to the snake_case key in its attribute.
 */
using Newtonsoft.Json;

namespace Calvarex.ObdeNo.Common.Config
{
    public class MessageConfiguration
    {
        #region Properties

        /// <summary>
        /// Every numeric key maps to a byte, so its JSON value must fit 0 to 255.
        /// </summary>
        [JsonProperty("id")]
        public byte ID { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("reason_code")]
        public byte ReasonCode { get; set; }

        [JsonProperty("digitals")]
        public byte Digitals { get; set; }

        [JsonProperty("analogs")]
        public byte Analogs { get; set; }

        [JsonProperty("specific")]
        public byte Specific { get; set; }

        [JsonProperty("events")]
        public byte Events { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Leaves Name null and every byte at 0 until properties are set.
        /// </summary>
        public MessageConfiguration()
        {
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Sets only Name, so every byte property stays 0.
        /// </summary>
        public MessageConfiguration(string name)
        {
            Name = name;
        }

        #endregion

    }
}
