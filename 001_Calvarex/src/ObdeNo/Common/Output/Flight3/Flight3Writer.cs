/*
 * Streams flight data as a binary flight3 file made of 8-byte-aligned sections. The first
 * ReportLoadProgress or Write writes an 8-byte fixed header that reserves room for progress
 * records, and each progress report appends a pair of Int32 counts. The first Write adds the JSON
 * header and its padding. Every Write then appends one timespan block of timing-group blocks, each
 * holding relative Int32 timestamps and one typed value array per template key. Init must run
 * before the header is built, since it sets the range the JSON carries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Calvarex.ObdeNo.Common.Processing;
using Calvarex.ObdeNo.Common.Translations;
using Calvarex.ObdeNo.Common.Utilities.LibraryManagement;

namespace Calvarex.ObdeNo.Common.Output.Flight3
{
    public class Flight3Writer : StreamingWriter
    {
        Flight3Header mHeader = new Flight3Header();
        /// <summary>
        /// mHeaderInit marks the fixed 8 bytes as written and mHeaderComplete marks the JSON as
        /// written. The JSON is serialized at init and held in mJsonHeaderBytes until then.
        /// </summary>
        bool mHeaderComplete = false;
        bool mHeaderInit = false;
        byte[] mJsonHeaderBytes;
        int? mTotalProgress;

        public override string PreferredExtension
        {
            get { return "flight3"; }
        }

        /// <summary>
        /// Initializes this writer to export Flight3
        /// </summary>
        /// <param name="format">ExportFormat.FLIGHT3</param>
        /// <param name="template">The source translation template for the flight data</param>
        public override void Init(ExporterFactory.ExportFormat format, TranslationTemplate template, long startUtc = 0, long endUtc = 0, int? sampleRateHz = null)
        {
            base.Init(format, template, startUtc, endUtc, sampleRateHz);

            mHeader.StartUTC = StartUTC;
            mHeader.EndUTC = EndUTC;
        }

        public override void Write(FlightData2 data)
        {
            // Writes the JSON header on the first call only; if no progress was reported, it first
            // writes the fixed header with an empty progress area.
            CloseHeader();

            WriteTimespan(data);

            BinaryWriter.Flush();
        }

        public override void ReportLoadProgress(int filesLoaded, int totalFiles)
        {
            // The first total fixes the size of the reserved progress area, so any later report
            // with a different total is rejected.
            if (mTotalProgress != null && mTotalProgress != totalFiles)
            {
                throw new InvalidOperationException("Total files must remain constant.");
            }

            if (mTotalProgress == null)
            {
                mTotalProgress = totalFiles;
            }

            // Only the first report builds the header, sized for totalFiles records of 8 bytes
            // each; the Int32 pair written next fills one of them.
            InitHeader(totalFiles);

            BinaryWriter.Write(filesLoaded);
            BinaryWriter.Write(totalFiles);
            BinaryWriter.Flush();
        }
        
        int ByteAlignedLength(int length)
        {
            // Rounds up to the next multiple of 8: 13 becomes 16, while 16 and 0 stay unchanged.
            if (length % 8 != 0)
                return length - (length % 8) + 8;
            return length;
        }

        void AddPadding(int paddingLength)
        {
            for (int i = 0; i < paddingLength; i++)
            {
                BinaryWriter.Write((byte)0);
            }
        }
        
        void AddAlignmentPadding(int length)
        {
            AddPadding(ByteAlignedLength(length) - length);
        }

        void InitHeader(int progresscount)
        {
            if (mHeaderInit)
                return;

            mHeaderInit = true;

            // Ids follow the enumeration order of Template.Translations, starting at 0. This
            // lookup also decides which value keys get written at all.
            int nextId = 0;
            foreach (string headerkey in Template.Translations.Keys)
            {
                mHeader.IdLookup.Add(headerkey, nextId++);
            }

            // Serialized here so the declared header size can include its length; CloseHeader
            // writes the bytes later, after any progress records.
            mJsonHeaderBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(mHeader));
            
            // The size is the 8 fixed bytes plus the progress area plus the JSON, rounded up. With
            // 2 files and 100 JSON bytes, 8 + 16 + 100 = 124 is declared as 128, and the 4 padding
            // bytes CloseHeader adds make the written size match.
            int headerSize = 8;
            headerSize += progresscount * 8;
            headerSize += mJsonHeaderBytes.Length;

            // Fixed header of four UInt16 fields, 8 bytes in all: version, aligned header size,
            // progress area size and a zero field.
            BinaryWriter.Write((UInt16)23221);//Version

            BinaryWriter.Write((UInt16)ByteAlignedLength(headerSize));
            BinaryWriter.Write((UInt16)(progresscount * 8));
            BinaryWriter.Write((UInt16)0);
        }

        void CloseHeader()
        {
            // Write can arrive without any progress report, so the fixed header is written here
            // with an empty progress area.
            if (!mHeaderInit)
                InitHeader(0);

            if (mHeaderComplete)
                return;

            mHeaderComplete = true;

            BinaryWriter.Write(mJsonHeaderBytes);

            AddPadding(ByteAlignedLength(mJsonHeaderBytes.Length) - mJsonHeaderBytes.Length);
        }

        void WriteTimespan(FlightData2 data)
        {
            // The span starts with a 24-byte prefix: UInt32 length, UInt64 start, UInt64 end and a
            // zero UInt32. The length covers this prefix plus every group block.
            int outputLength = 24;

            foreach (TimingGroup timingGroup in data.DataGroups)
            {
                outputLength += MeasureTimingGroup(timingGroup, data.ExternalStartTime, data.ExternalEndTime).OutputLength;
            }
            
            BinaryWriter.Write((UInt32)outputLength);
            BinaryWriter.Write((UInt64)data.ExternalStartTime);
            BinaryWriter.Write((UInt64)data.ExternalEndTime);
            BinaryWriter.Write((UInt32)0);

            // Each group is measured again with the same inputs, so the written sizes equal those
            // summed into the span length.
            foreach (TimingGroup timingGroup in data.DataGroups)
            {
                WriteTimingGroup(timingGroup, MeasureTimingGroup(timingGroup, data.ExternalStartTime, data.ExternalEndTime));
            }
        }

        /// <summary>
        /// Sample index range of one group inside the span, and the byte size its block takes.
        /// </summary>
        struct TimingGroupInfo
        {
            public long StartTime;
            public long EndTime;
            public int StartIndex;
            public int EndIndex;
            public int SampleCount;
            public int OutputLength;
        }

        /// <summary>
        /// Finds the inclusive range of samples whose absolute time (BaseTime plus the stored
        /// offset) lies within the span, then the block length for that range.
        /// </summary>
        TimingGroupInfo MeasureTimingGroup(TimingGroup group, long startTime, long endTime)
        {
            TimingGroupInfo info = new TimingGroupInfo();
            info.StartTime = startTime;
            info.EndTime = endTime;
            info.StartIndex = int.MaxValue;
            info.EndIndex = 0;

            for (int i = 0; i < group.Timestamps.Count; i++)
            {
                // StartIndex is set only once, at the first sample at or after startTime, because
                // i only grows.
                if (info.StartIndex > i && group.Timestamps[i] + group.BaseTime >= startTime)
                {
                    info.StartIndex = i;
                }

                // EndIndex takes the last sample at or before endTime; index 0 is never tested but
                // is the starting value.
                if (info.EndIndex < i && group.Timestamps[i] + group.BaseTime <= endTime)
                {
                    info.EndIndex = i;
                }
            }

            // No sample reaches startTime, so the group contributes nothing.
            if (info.StartIndex == int.MaxValue)
            {
                info.SampleCount = 0;
                info.OutputLength = 0;
                return info;
            }

            // The range is inclusive, so indexes 2 to 5 give 4 samples.
            info.SampleCount = info.EndIndex + 1 - info.StartIndex;

            // Block length is 8 bytes for length and count, plus the Int32 timestamps padded to 8,
            // plus an 8-byte parameter header and padded values for each template key. For 3
            // samples with one float and one byte key: 8 + 16 + (8 + 16) + (8 + 8) = 64.
            info.OutputLength = 8;
            info.OutputLength += ByteAlignedLength(info.SampleCount * 4);
            foreach(string key in group.Values.Keys)
            {
                if (mHeader.IdLookup.ContainsKey(key))
                {
                    info.OutputLength += 8 + ByteAlignedLength(info.SampleCount * GetTypeSize(key));
                }
            }

            // A zero count drops the block, so WriteTimingGroup writes nothing and the span length
            // gains nothing.
            if(info.SampleCount == 0)
            {
                info.OutputLength = 0;
            }

            return info;
        }

        void WriteTimingGroup(TimingGroup group, TimingGroupInfo info)
        {
            if (info.SampleCount == 0)
                return;

            BinaryWriter.Write((UInt32)info.OutputLength);
            BinaryWriter.Write((UInt32)info.SampleCount);
            for(int i = info.StartIndex; i <= info.EndIndex ;i++)
            {
                // Timestamps are stored as Int32 offsets from the span start, not from the group's
                // base time.
                BinaryWriter.Write((Int32)(group.Timestamps[i] + group.BaseTime - info.StartTime));
            }
            AddAlignmentPadding(4 * info.SampleCount);

            // Uses the same key filter and order as MeasureTimingGroup, so the written bytes match
            // the measured length.
            foreach(string key in group.Values.Keys)
            {
                if (mHeader.IdLookup.ContainsKey(key))
                {
                    WriteParameterValues(key, group.Values[key], info);
                }
            }
        }

        void WriteParameterValues(string key, List<double?> values, TimingGroupInfo info)
        {
            // The 8-byte parameter header holds the type byte, the UInt16 id from IdLookup and 5
            // zero bytes.
            BinaryWriter.Write((byte)GetType(key));
            BinaryWriter.Write((UInt16)mHeader.IdLookup[key]);
            AddPadding(5);
            if (GetType(key) == ParameterType.Float)
            {
                for (int i = info.StartIndex; i <= info.EndIndex; i++)
                {
                    // An index past the end of the value list, or a null value, is written as NaN;
                    // byte parameters use 0xFF instead.
                    if (i >= values.Count || !values[i].HasValue)
                        BinaryWriter.Write(float.NaN);
                    else
                        BinaryWriter.Write((float)values[i].Value);
                }
            }
            if (GetType(key) == ParameterType.Double)
            {
                for (int i = info.StartIndex; i <= info.EndIndex; i++)
                {
                    if (i >= values.Count || !values[i].HasValue)
                        BinaryWriter.Write(double.NaN);
                    else
                        BinaryWriter.Write(values[i].Value);
                }
            }
            if (GetType(key) == ParameterType.Byte)
            {
                for (int i = info.StartIndex; i <= info.EndIndex; i++)
                {
                    if (i >= values.Count || !values[i].HasValue)
                        BinaryWriter.Write((byte)0xFF);
                    else
                        BinaryWriter.Write((byte)values[i].Value);
                }
            }
            // Pads the value array to a multiple of 8 bytes, as counted in MeasureTimingGroup.
            AddAlignmentPadding(info.SampleCount * GetTypeSize(key));
        }

        enum ParameterType
        {
            Byte = 1,
            Float = 2,
            Double = 3
        }

        /// <summary>
        /// Digital translations are stored as bytes and calbefen and longitude as doubles for
        /// precision; all else as float.
        /// </summary>
        ParameterType GetType(string key)
        {
            // DigitalTranslation is checked first, so such a key is stored as a byte even if it is
            // one of the GPS keys.
            if (Template.Translations.ContainsKey(key) && Template.Translations[key] is DigitalTranslation)
            {
                return ParameterType.Byte;
            }
            if (key == "GPS_CALVAREX" || key == "GPS_LON")
            {
                return ParameterType.Double;
            }
            return ParameterType.Float;
        }

        /// <summary>
        /// Width of one value in bytes, used for both the measured length and the padding.
        /// </summary>
        int GetTypeSize(string key)
        {
            switch (GetType(key))
            {
                case ParameterType.Byte:
                    return 1;
                case ParameterType.Float:
                    return 4;
                case ParameterType.Double:
                    return 8;
                default:
                    return 4;
            }
        }
    }
}
