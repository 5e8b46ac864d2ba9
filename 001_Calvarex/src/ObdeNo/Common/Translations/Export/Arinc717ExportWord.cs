/*
 * Placement of one 12-bit slice of a source value into an ARINC 717 word. The four-argument
 * constructor derives the slice from the word number, and the parameterless one keeps the 12-bit
 * defaults for JSON reading.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace Calvarex.ObdeNo.Common.Translations.Export
{
    public class Arinc717ExportWord
    {
        [JsonProperty("sample_number")]
        public int SampleNumber;

        [JsonProperty("word_number")]
        public int? WordNumber = 0;

        [JsonProperty("word_index")]
        public int WordIndex;

        [JsonProperty("source_shift")]
        public int SourceShift;

        [JsonProperty("source_mask")]
        public int SourceMask = 0xFFF;

        [JsonProperty("destination_msb")]
        public int DestinationMSB = 12;

        [JsonProperty("destination_lsb")]
        public int DestinationLSB = 1;

        [JsonProperty("destination_bit_count")]
        public int DestinationBitCount = 12;

        public Arinc717ExportWord(int sampleNumber, int wordNumber, int wordIndex, int sourceBitCount)
        {
            SampleNumber = sampleNumber;
            WordNumber = wordNumber;
            WordIndex = wordIndex;
            // Word numbers start at 1, and each takes the next 12 bits. Example: with 16 source
            // bits and word 2, the shift is 12, giving 4 destination bits (MSB 4, LSB 1) and a
            // mask of 0xFFFFFFFF >> 28 = 0xF, shifted to 0xF000.
            SourceShift = (wordNumber - 1) * 12;
            DestinationBitCount = Math.Min(sourceBitCount - SourceShift, 12);
            DestinationMSB = DestinationBitCount;
            DestinationLSB = 1;

            SourceMask = (int)(0xFFFFFFFFu >> (32 - sourceBitCount + SourceShift)) << SourceShift;
        }

        public Arinc717ExportWord()
        {
        }
    }
}
