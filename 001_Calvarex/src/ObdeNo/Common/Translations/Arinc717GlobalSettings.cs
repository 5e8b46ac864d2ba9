/*
 * Plain option classes that Newtonsoft.Json fills from the snake_case keys named in each
 * JsonProperty attribute. They hold settings for reading and exporting ARINC 717 frames and for
 * handling ARINC 429 channels. When a key is missing, the field initializer's value stays, such as
 * 64-word subframes and four separate sync words. The classes carry no logic of their own; the
 * code that reads them decides what each option changes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;

namespace Calvarex.ObdeNo.Common.Translations
{
    public class Arinc717FrameCountDescription
    {
        [JsonProperty("word_index")]
        [DefaultValue(null)]
        public int? WordIndex;

        [JsonProperty("mask")]
        [DefaultValue(null)]
        public ushort? Mask = 0x0FFF;

        [JsonProperty("subframe1")]
        [DefaultValue(true)]
        public bool SubFrame1 = true;

        [JsonProperty("subframe2")]
        [DefaultValue(true)]
        public bool SubFrame2 = true;

        [JsonProperty("subframe3")]
        [DefaultValue(true)]
        public bool SubFrame3 = true;

        [JsonProperty("subframe4")]
        [DefaultValue(true)]
        public bool SubFrame4 = true;
    }

    public class Arinc429BurstAlignmentOptions
    {
        [JsonProperty("index_label")]
        public int IndexLabel;
        [JsonProperty("sdi")]
        public int? SDI;
    }

    public class Arinc429ChannelOptions
    {
        [JsonProperty("flip_bits")]
        public bool FlipBits;
        [JsonProperty("burst_alignment")]
        public List<Arinc429BurstAlignmentOptions> BurstAlignmentOptions = new List<Arinc429BurstAlignmentOptions>();
    }

    public class Arinc717GlobalSettings
    {
        [JsonProperty("no_sync")]
        public bool NoSync;

        [JsonProperty("input_subframe_size")]
        public int InputSubFrameSize = 64;

        [JsonProperty("frame_count_description")]
        public Arinc717FrameCountDescription FrameCountDescription;

        /// <summary>
        /// Each default sync word fits in 12 bits; the largest is 0x0DB8.
        /// </summary>
        [JsonProperty("sf1_sync_word")]
        public int Subframe1SyncWord = 0x0247;

        [JsonProperty("sf2_sync_word")]
        public int Subframe2SyncWord = 0x05B8;

        [JsonProperty("sf3_sync_word")]
        public int Subframe3SyncWord = 0x0A47;

        [JsonProperty("sf4_sync_word")]
        public int Subframe4SyncWord = 0x0DB8;

        [JsonProperty("new_export_enabled")]
        public bool NewExportEnabled;

        [JsonProperty("output_includes_input")]
        public bool OutputIncludesInput;

        [JsonProperty("output_subframe_size")]
        public int OutputSubFrameSize = 64;

        [JsonProperty("timestamp_word_index")]
        public int? TimestampWordIndex;

        [JsonProperty("logical_order")]
        public bool ExportLogicalOrder = true;
    }
}
