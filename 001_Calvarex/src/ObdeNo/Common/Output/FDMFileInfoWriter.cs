/*
 * Gathers summary facts about one loaded FDMFile into an InfoFileJson record in the constructor,
 * and Write serializes that record as JSON to a stream. The CRC and byte size are always taken;
 * the other fields depend on the file's type. ObdeNo files are scanned log by log for the time
 * range, the start log's device fields, GPS presence and top speed, time jumps and ARINC log
 * counts. ARINC 717 files supply their own start and end times and frame count.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Calvarex.ObdeNo.Common.Loading;

namespace Calvarex.ObdeNo.Common.Output {
    public class FDMFileInfoWriter
    {
        public FDMFileInfoWriter(FDMFile file)
        {
            mInfo.CRC = file.CRCString;
            mInfo.FileSizeBytes = file.Bytes.Length;

            // Start begins at long.MaxValue and End at 0, so the first log scanned sets both in
            // the min/max scan.
            mInfo.Start = long.MaxValue;
            mInfo.End = 0;
            mInfo.MaxSpeed = 0;

            if (file is ObdeNoFile)
                getObdeNoFileInfo(file as ObdeNoFile);
            else if (file is Arinc717File)
                getArinc717FileInfo(file as Arinc717File);
        }

        private void getObdeNoFileInfo(ObdeNoFile file)
        {
            mInfo.ChecksumErrorCount = file.ChecksumErrorCount;
            mInfo.CRCError = file.CRCError;

            var hasStartLog = false;
            Int64 lastTime_tMs = 0;

            mInfo.ObdeNoLogCount = file.Logs?.Count ?? 0;

            foreach (var logIter in file.Logs)
            {
                if (mInfo.Start > logIter.time_tMs)
                    mInfo.Start = logIter.time_tMs;
                if (mInfo.End < logIter.time_tMs)
                    mInfo.End = logIter.time_tMs;
                // Flags a backwards jump of more than an hour (3,600,000 ms) from the previous
                // log. For example, a log at 6,000,000 after one at 10,000,000 sets the flag,
                // since 6,000,000 < 6,400,000.
                if (logIter.time_tMs < lastTime_tMs - (1000 * 3600))
                    mInfo.TimeTravelError = true;
                lastTime_tMs = logIter.time_tMs;

                if (logIter is IONStartLog)
                {
                    hasStartLog = true;
                    var startLog = logIter as IONStartLog;
                    // Each start log overwrites these fields, so when there are several start logs
                    // the last one in the file wins.
                    mInfo.ConfigId = startLog.configId;
                    mInfo.ConfigRevision = startLog.configRev;
                    mInfo.Serial = startLog.serial.ToString();
                    // Four-digit uppercase hex; for example, 26 becomes 001A.
                    mInfo.Sequence = startLog.seqNo.ToString("X4");
                    mInfo.SVNRevision = startLog.svnRev;
                    mInfo.Firmware = startLog.major + "." + startLog.minor + "." + startLog.build;
                    if (startLog.startupHasAdditionalFields())
                    {
                        // Major version 2 or later reads the IMU firmware string through the V2
                        // getter.
                        if(startLog.major >= 2)
                        {
                            mInfo.IMUFirmware = startLog.getIMUFirmwareV2();
                        }
                        else
                        {
                            mInfo.IMUFirmware = startLog.getIMUFirmware();
                        }
                        mInfo.USBFirmware = startLog.getVinculumFirmware();
                    }
                }
                if (logIter is IONGpsLog)
                {
                    var gpsLog = logIter as IONGpsLog;
                    mInfo.HasGPS = true;
                    if (mInfo.MaxSpeed < gpsLog.speed)
                        mInfo.MaxSpeed = gpsLog.speed;
                }
                if (logIter is Arinc429)
                {
                    // Channel 0 counts as A; any other channel value counts as B.
                    if (((Arinc429)logIter).channel == 0)
                        mInfo.Arinc429ALogCount += 1;
                    else
                        mInfo.Arinc429BLogCount += 1;
                }
                if (logIter is Arinc429Compact)
                {
                    if (((Arinc429Compact)logIter).channel == 0)
                        mInfo.Arinc429ALogCount += 1;
                    else
                        mInfo.Arinc429BLogCount += 1;
                }
                if (logIter is Arinc717 || logIter is Arinc717Rev2)
                {
                    mInfo.Arinc717LogCount++;
                }
            }

            if (!hasStartLog)
                Logger.Error("No start log in file!");
            // When there are no logs, or every log is stamped 0, End stays 0, and Start is reset
            // from long.MaxValue to 0 so the JSON shows an empty range.
            if (mInfo.End == 0)
                mInfo.Start = 0;
        }

        private void getArinc717FileInfo(Arinc717File file)
        {
            mInfo.End = file.EndUTC;
            mInfo.Start = file.StartUTC;
            mInfo.Arinc717FrameCount = file.Frames?.Count ?? 0;

            if (mInfo.End == 0)
                mInfo.Start = 0;
        }

        public void Write(Stream stream)
        {
            StreamWriter sw = new StreamWriter(stream);
            // The StreamWriter is flushed but not closed, so the caller's stream stays open. It
            // uses StreamWriter's default UTF-8 encoding.
            sw.Write(JsonConvert.SerializeObject(mInfo));
            sw.Flush();
        }

        /// <summary>
        /// Initialized at its declaration, so it exists before the constructor body starts filling
        /// it.
        /// </summary>
        private InfoFileJson mInfo = new InfoFileJson();

        /// <summary>
        /// JSON record whose output field names come from the JsonProperty attributes.
        /// </summary>
        public class InfoFileJson
        {
            [JsonProperty("serial")]
            public string Serial;
            [JsonProperty("sequence")]
            public string Sequence;
            [JsonProperty("firmware")]
            public string Firmware;
            [JsonProperty("svn")]
            public int SVNRevision;
            [JsonProperty("config_id")]
            public int ConfigId;
            [JsonProperty("config_revision")]
            public int ConfigRevision;
            [JsonProperty("start_utc")]
            public long Start;
            [JsonProperty("end_utc")]
            public long End;
            [JsonProperty("max_speed")]
            public int MaxSpeed;
            [JsonProperty("crc")]
            public string CRC;
            [JsonProperty("crc_error")]
            public bool CRCError;
            [JsonProperty("has_gps")]
            public bool HasGPS;
            [JsonProperty("time_travel_error")]
            public bool TimeTravelError;
            [JsonProperty("checksum_errors")]
            public int ChecksumErrorCount;
            [JsonProperty("filesize_bytes")]
            public int FileSizeBytes;
            [JsonProperty("usb_firmware")]
            public string USBFirmware;
            [JsonProperty("imu_firmware")]
            public string IMUFirmware;
            [JsonProperty("obdeno_log_count")]
            public int ObdeNoLogCount;
            [JsonProperty("arinc_429_a_log_count")]
            public int Arinc429ALogCount;
            [JsonProperty("arinc_429_b_log_count")]
            public int Arinc429BLogCount;
            [JsonProperty("arinc_717_log_count")]
            public int Arinc717LogCount;  //rev2
            [JsonProperty("arinc_717_frame_count")]
            public int Arinc717FrameCount;    //rev1
        }

    };
}
