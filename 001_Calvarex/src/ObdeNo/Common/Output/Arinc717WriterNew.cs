/*
 * Builds ARINC 717 frames from flight data using the template's export settings, and writes each
 * frame's bytes in the configured byte order. GetFrames works in one of two modes. It either makes
 * a combined frame for each stored input frame in the external time window, holding the input
 * words first and the exported parameters after them, or a standalone frame for each whole second
 * holding only exported parameters. AddDataToFrame fills a frame with an optional timestamp and
 * the samples of each enabled parameter, and AddValue and GetWord merge each encoded value into
 * its destination bits. Combined frames copy mSubframeNumber from the input frame, while
 * standalone frames cycle it through 1 to 4.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Calvarex.ObdeNo.Common.Processing;
using Calvarex.ObdeNo.Common.Translations;
using Calvarex.ObdeNo.Common.Translations.Export;

namespace Calvarex.ObdeNo.Common.Output
{
    public class Arinc717WriterNew : StreamingWriter
    {
        public override string PreferredExtension
        {
            get { return "ar717"; }
        }

        /// <summary>
        /// Subframe number for the next standalone frame; it starts at 1 and is overwritten by each
        /// combined frame.
        /// </summary>
        private int mSubframeNumber = 1;

        private Arinc717GlobalSettings Arinc717Settings
        {
            get
            {
                return Template.Arinc717Settings;
            }
        }

        public override void Write(FlightData2 data)
        {
            List<Arinc717Frame> frames = GetFrames(data);
            foreach (Arinc717Frame frame in frames)
            {
                BinaryWriter.Write(frame.GetBytes(Arinc717Settings.ExportLogicalOrder ? Arinc717Frame.ARINC717ByteOrder.LeastSignificantFirst : Arinc717Frame.ARINC717ByteOrder.MostSignificantFirst));        
            }
        }

        public override void ReportLoadProgress(int filesLoaded, int totalFiles)
        {
        }

        public Arinc717Frame GetCombinedFrame(long timestamp, FlightData2 data)
        {
            // The frame has room for both parts: the input's words fill the first WordsPerSubframe
            // positions, and exported words are written after that offset.
            Arinc717Frame frame = new Arinc717Frame(Arinc717Settings.OutputSubFrameSize + Arinc717Settings.InputSubFrameSize);
            int offset = 0;
            Arinc717Frame input = data.GetArinc717Frame(timestamp);
            frame.SetSyncWords(input.SyncWordSF1, input.SyncWordSF2, input.SyncWordSF3, input.SyncWordSF4);
            frame.SubframeNumber = input.SubframeNumber;
            mSubframeNumber = input.SubframeNumber;
            for (int i = 1; i <= input.WordsPerSubframe; i++)
            {
                frame.SetWord(i, input.GetWord(i));
            }
            offset = input.WordsPerSubframe;
            AddDataToFrame(frame, timestamp, offset, data);
            return frame;
        }

        public Arinc717Frame GetStandaloneFrame(long timestamp, FlightData2 data)
        {
            Arinc717Frame frame = new Arinc717Frame(Arinc717Settings.OutputSubFrameSize);
            frame.SubframeNumber = mSubframeNumber;
            mSubframeNumber = mSubframeNumber == 4 ? 1 : mSubframeNumber + 1;
            AddDataToFrame(frame, timestamp, 0, data);
            return frame;
        }

        public void AddDataToFrame(Arinc717Frame frame, long timestamp, int offset, FlightData2 data)
        {
            if (Arinc717Settings.TimestampWordIndex != null)
            {
                int ts_offset = Arinc717Settings.TimestampWordIndex.Value;
                // Whole seconds are split into three 12-bit words, high to low: 5000000 ms is 5000
                // s, written as 0, 1 and 0x388.
                frame.SetWord(offset + ts_offset, (ushort)((timestamp / 1000 >> 24) & 0xFFF));
                frame.SetWord(offset + ts_offset + 1, (ushort)((timestamp / 1000 >> 12) & 0xFFF));
                frame.SetWord(offset + ts_offset + 2, (ushort)((timestamp / 1000) & 0xFFF));
            }
            foreach (KeyValuePair<string, TranslationBase> p in Template.Translations)
            {
                string name = p.Key;
                TranslationBase translation = p.Value;
                if (translation.Arinc717ExportParameterOptions.Enabled)
                {
                    // Samples are spread evenly over the second: a rate of 4 reads values at +0,
                    // +250, +500 and +750 ms.
                    for (int i = 1; i <= translation.Arinc717ExportParameterOptions.SampleRate; i++)
                    {
                        AddValue(
                            offset,
                            frame,
                            i, 
                            translation.Arinc717ExportParameterOptions,
                            data.GetInterpolatedValue(name, timestamp + (long)((1000.0 / translation.Arinc717ExportParameterOptions.SampleRate) * (i - 1))));
                    }
                }
            }
        }

        public List<Arinc717Frame> GetFrames(FlightData2 data)
        {
            List<Arinc717Frame> output = new List<Arinc717Frame>();
            if (Arinc717Settings.OutputIncludesInput)
            {
                foreach (long timestamp in data.Arinc717Frames.Keys)
                {
                    if (timestamp >= data.ExternalStartTime && timestamp < data.ExternalEndTime)
                    {
                        output.Add(GetCombinedFrame(timestamp, data));
                    }
                }
            }
            else
            {
                // Frames start at the whole second at or before the start time, so a start of
                // 12345 ms gives frames at 12000, 13000 and onward while below the end time.
                for (long timestamp = data.ExternalStartTime - (data.ExternalStartTime % 1000); timestamp < data.ExternalEndTime; timestamp += 1000)
                {
                    output.Add(GetStandaloneFrame(timestamp, data));
                }
            }
            return output;
        }

        public void AddValue(int offset, Arinc717Frame frame, int sample, Arinc717ExportParameterOptions options, double? inValue)
        {
            // A missing interpolated value leaves the frame words unchanged.
            if (!inValue.HasValue)
            {
                return;
            }
            double outValue = GetEncoded(options, inValue.Value);
            uint rawValue = 0;
            // Int keeps the two's complement bits, UInt truncates, and Float keeps the IEEE 754
            // single-precision bits; any other type string leaves rawValue at 0.
            if (options.DataType == "Int")
            {
                rawValue = BitConverter.ToUInt32(BitConverter.GetBytes((int)outValue), 0);
            }
            if (options.DataType == "UInt")
            {
                rawValue = (uint)outValue;
            }
            if (options.DataType == "Float")
            {
                rawValue = BitConverter.ToUInt32(BitConverter.GetBytes((float)outValue), 0);
            }

            // Only words for this sample number are changed, each at the same offset used for the
            // frame's other exported words.
            foreach (Arinc717ExportWord word in options.Words)
            {
                if (word.SampleNumber == sample)
                {
                    frame.SetWord(offset + word.WordIndex, GetWord(word, frame.GetWord(offset + word.WordIndex), rawValue));
                }
            }
        }

        public ushort GetWord(Arinc717ExportWord word, ushort existing, uint value)
        {
            ushort sourceValue = (ushort)((uint)((int)value & word.SourceMask) >> word.SourceShift);
            // The mask covers DestinationBitCount bits starting at DestinationLSB (counted from
            // 1); 4 bits at LSB 5 gives 0x0F0. The source bits are shifted up to that
            // position.
            ushort destMask = (ushort)(0xFFF >> 12 - word.DestinationBitCount << word.DestinationLSB - 1);
            // The other bits of the existing word are kept: existing 0xABC with source 0x7 into a
            // 0x0F0 mask gives 0xA7C.
            return (ushort)(((sourceValue << word.DestinationLSB - 1) & destMask) | (existing & ~destMask));
        }

        public double GetEncoded(Arinc717ExportParameterOptions options, double value)
        {
            // Converts an engineering value to raw units: a value of 25 with offset 5 and scale
            // 0.5 gives 40.
            return (value - options.Offset) / options.Scale;
        }
    }

}
