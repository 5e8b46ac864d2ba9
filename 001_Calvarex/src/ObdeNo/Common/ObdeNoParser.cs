/*
 * Decodes fixed 32-byte binary log messages into typed ION100Log entries and collects them, with
 * running counters, in the Logs list. Each message carries an id byte, a type byte, a 16-bit
 * free-running time (FRT), a 27-byte payload and a final checksum byte. ParseOneLog checks the
 * checksum and dispatches on the type byte to a Process method that appends one or more entries. A
 * startup message must come before messages whose layout depends on firmware, because
 * ProcessStartup stores the firmware and serial that later pressure, GPS, system-status and ARINC
 * 717 decoding read. ParseFile feeds a buffer through ParseOneLog, then hands the list to an FRT
 * processor to assign times.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Calvarex.ObdeNo.Translator;
using Calvarex.ObdeNo.Translator.LogEntryTypes;

using Calvarex.ObdeNo.Common.Utilities;
using Calvarex.ObdeNo.CommonFw.Utilities;

namespace Calvarex.ObdeNo.Common
{
    public class ObdeNoParser
    {
        /// <summary>
        /// When set, ProcessAttitude swaps pitch and roll in every attitude message, and this takes
        /// precedence over A2009_.
        /// </summary>
        public bool T40_;

        /// <summary>
        /// Has an effect only when serial_ is also 42009; ProcessAttitude then negates pitch.
        /// </summary>
        public bool A2009_;
        /// <summary>
        /// Filled by ProcessStartup, which adds 40000 to any raw serial below 40000. Zero means no
        /// startup message has been seen, and ParseStreamingSingleLog then prints the serial as
        /// unknown. Reset does not clear it.
        /// </summary>
        public ushort serial_;
        /// <summary>
        /// Build number from the latest startup message. ProcessSystemStatus picks its payload
        /// layout from it, and ProcessGPS compares it against IONStartLog.ExtendedStartupGps.
        /// </summary>
        public byte _build;
        /// <summary>
        /// Reset replaces this with a new list rather than clearing it, so a list returned by an
        /// earlier call keeps its old entries.
        /// </summary>
        public List<ION100Log> Logs { get; private set; } = new List<ION100Log>();
        public BitArray digital_inputs_mask = new BitArray(8);
        public BitArray digital_outputs_mask = new BitArray(8);

        /// <summary>
        /// Per-kind message counters, plus start_t and end_t in seconds, which UpdateStatistics
        /// fills. Reset replaces it with a fresh object.
        /// </summary>
        public IONStats statistics_ = new IONStats();
        /// <summary>
        /// Distinct type bytes that reached the default case of ParseOneLog, each stored once, in
        /// order of first appearance.
        /// </summary>
        public List<int> unrecognzied_ = new List<int>();

        /// <summary>
        /// Every message is exactly 32 bytes: id at 0, type at 1, FRT at 2 and 3, payload at 4 to
        /// 30 and checksum at 31. So PAYLOAD_START plus PAYLOAD_SIZE plus one equals MESSAGE_SIZE.
        /// </summary>
        public const int MESSAGE_SIZE = 32;
        public const int PAYLOAD_START = 4;
        public const int PAYLOAD_SIZE = 27;
        public const byte GPSFIX = 0;
        public const byte GOODGPS = 2;
        public const byte OLDGPS = 0;
        /// <summary>
        /// Set to major.minor.build by ProcessStartup. ProcessGPS checks whether it starts with 2
        /// to choose the age encoding, so GPS messages seen before any startup message use the
        /// older encoding.
        /// </summary>
        private string mFirmware = "Unknown";
        public IONStartLog mStartLog; // Store the latest IONStartLog here for access later.
        public AttitudeStartLog AttitudeStartLog;
        public bool validTimestamp; // This will flip to true if we ever see a good GPS time to compare against FRT. This way if logs are not fully available, we won't show people a date that is bogus.
        public bool oldObdeNo_ = false; // this device requires old FRT calculations. Right now we havent see ObdeNo Update in the wild, only the the earlier version
        public bool mFW25OrGreater =false; // This value will update when we see the startup log and will indicate fw 25 or greater. If true then gps age can be computed from date sub seconds.
        /// <summary>
        /// Collects decoded debug text across messages and across ParseFile calls, because Reset
        /// does not clear it. DebugString exposes it.
        /// </summary>
        readonly StringBuilder DebugBuilder = new StringBuilder();
        private const int MESSAGE_ID_INDEX = 0;

        private const int MESSAGE_TYPE_INDEX = 1;

        /// <summary>
        /// Counts messages whose checksum did not match. It only grows, because Reset leaves it
        /// alone.
        /// </summary>
        public int badchecksum;
        /// <summary>
        /// A message with this id byte and a type byte from 20 to 51 is treated as ARINC 717 before
        /// the type switch runs.
        /// </summary>
        private const int ARINC717MESSAGEID = 8;
        /// <summary>
        /// Pressure messages carry milli-PSI fields only on firmware major 2 or higher, or on major
        /// 1 with a build above this value, that is 24 or later.
        /// </summary>
        private const ushort FW1_MILLI_PSI_SUPPORT = 23;
        /// <summary>
        /// Static, so the pitch/roll swap warning is logged once per process, not once per parser
        /// or per file.
        /// </summary>
        private static bool T40Warning;
        #region <- parsing stuff->
        /// <summary>
        /// Reads the whole file into memory and parses it with the byte-array overload. Any
        /// exception other than OutOfMemoryException is logged and turned into a null result. That
        /// includes a missing file and the IOException the inner overload rethrows, so callers must
        /// check for null as well as for an empty list.
        /// </summary>
        public List<ION100Log> ParseFile(string filename)
        {
            try
            {
                Logger.Info("Processing file " + filename);
                return ParseFile(File.ReadAllBytes(filename), filename);
            }
            catch (Exception ex)
            {
                if (ex is OutOfMemoryException)
                    throw ex;
                Logger.Error("ParseFile(" + filename + ") " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Splits the buffer into 32-byte messages and parses each in order. It then assigns times
        /// to the collected entries with the FRT processor that matches the firmware. A trailing
        /// chunk shorter than 32 bytes is ignored. It returns the Logs list itself, not a copy. It
        /// returns null when parsing throws anything other than OutOfMemoryException or
        /// IOException, which both propagate.
        /// </summary>
        public List<ION100Log> ParseFile(byte[] inputBytes, string filename = "None")
        {
            // Reset runs before the try, so even a failed parse clears the previous results.
            // The debug text and the bad-checksum count are not reset, so they carry over
            // between calls.
            Reset();
            try
            {
                BinaryReader br = new BinaryReader(new MemoryStream(inputBytes));
                byte[] bytes = br.ReadBytes(MESSAGE_SIZE);
                if (bytes == null)
                {
                    Logger.Error("Failed to open file " + filename);
                    return Logs;
                }

                // ReadBytes returns fewer bytes at the end of the stream, so the length test ends
                // the loop. A message with a bad checksum is skipped on its own and does not stop
                // the loop.
                while (bytes != null && bytes.Length == MESSAGE_SIZE)
                {
                    ParseOneLog(bytes);
                    bytes = br.ReadBytes(MESSAGE_SIZE);
                }
                br.Close();

            }
            catch (Exception ex)
            {
                // An IOException propagates from here, and the filename overload then catches it
                // and returns null.
                if (ex is OutOfMemoryException || ex is IOException)
                    throw ex;
                Logger.ErrorEx("ParseFile(" + filename + ")", ex);

                return null;
            }


            // The newer FRT processor handles firmware 1.34 and above, and the flag passed to it
            // is true only for major 2 or higher. With no startup message, mStartLog is null and
            // the older processor runs with oldObdeNo_ still false.
            if (mStartLog != null && (mStartLog.major >= 2 || (mStartLog.major == 1 && mStartLog.build >= 34)))
            {
                new ProcessFRT2().Process(Logs, mStartLog.major >= 2);
            }
            else
            {
                // Old Firmware BSSLogs detected
                new ProcessFRT(Logs, oldObdeNo_).CalcTimeByFRT();
            }


            /// Make sure we have some stats up to date, if no such log, the values are initialized with
            /// sensible defaults
            UpdateStatistics();
            LogLowBatteryVoltage(filename);

            // The count in this message includes failures from earlier calls on the same parser.
            if (badchecksum > 0)
                Logger.Error("Checksum failed, " + badchecksum + " bad logs (" + Logs.Count + " good), FW " + mFirmware);
            return Logs;
        }

        /// <summary>
        /// Reset, end the streaming and clean the state
        /// </summary>
        public List<ION100Log> ParseStreamingSingleLog(byte[] input, bool isFirst = false)
        {
            // Pass isFirst for the first message of a stream so that earlier results and firmware
            // state are cleared. Later calls keep that state, so a startup message seen earlier
            // still governs how later messages are decoded.
            if (isFirst)
            {
                Reset();
            }
            List<ION100Log> logs = new List<ION100Log>();

            string serial = serial_ == 0 ? "[unknown]" : serial_ + "";
            // The count taken before parsing lets the method return only what this message added.
            // That can be more than one entry: an IO update adds two, and an accelerometer triple
            // adds three.
            int originalCount = Logs.Count;
            try
            {
                BinaryReader br = new BinaryReader(new MemoryStream(input));
                byte[] bytes = br.ReadBytes(MESSAGE_SIZE);
                if (bytes == null)
                {
                    Logger.Error("No input data for parseStreamingSingleLog. Serial no: " + serial);
                    br.Close();
                    return logs;
                }

                // The whole input goes to ParseOneLog, not the 32-byte slice read above, so the
                // checksum covers every byte of input and must sit in its last byte. A false
                // result, from a bad checksum or an unrecognised type, yields an empty list.
                if (!ParseOneLog(input))
                {
                    br.Close();
                    return logs;
                }

                int numberOfLogs = Logs.Count - originalCount;
                // GetRange copies the tail of Logs into a new list, so the caller can keep the
                // result while Logs keeps growing.
                logs = Logs.GetRange(Logs.Count - numberOfLogs, numberOfLogs);
                br.Close();

                return logs;
            }
            catch (Exception ex)
            {
                if (ex is OutOfMemoryException || ex is IOException)
                    throw ex;
                Logger.ErrorEx("Exception while attempting to parse streaming data from " + serial, ex);
                return logs;
            }
        }


        /// <summary>
        /// Copies the entries into a string array, turning non-string entries into null, and sorts
        /// it with the default string comparer, which is culture-sensitive.
        /// </summary>
        string[] SortFileNames(ArrayList files)
        {
            string[] sa = new string[files.Count];
            for (int it = 0; it < sa.Length; it++)
                sa[it] = files[it] as string;
            Array.Sort(sa);
            return sa;
        }

        /// <summary>
        /// Reset the state so that we can process the next set of loops
        /// </summary>
        void Reset()
        {
            // Clears per-run results and firmware-derived flags so that the next buffer is decoded
            // from scratch. serial_, AttitudeStartLog, validTimestamp, T40_, A2009_, badchecksum
            // and the debug text are not touched and carry over into the next run.
            Logs = new List<ION100Log>();
            statistics_ = new IONStats();
            unrecognzied_ = new List<int>();
            _build = 0;
            mStartLog = null;
            oldObdeNo_ = false;
            mFW25OrGreater = false;
            mFirmware = "Unknown";
            digital_inputs_mask = new BitArray(8);
            digital_outputs_mask = new BitArray(8);

        }

        /// <summary>
        /// Rewrites a log file in place without its debug and state-change messages. Kept messages
        /// go to tmp.file in the current directory, which is then copied over the original. A
        /// trailing partial chunk is dropped. Any failure is logged, not thrown, and one before the
        /// final copy leaves the original unchanged.
        /// </summary>
        internal void RemoveDebugMsgs(string filename)
        {
            Reset();

            //Destination file
            string filename2 = "tmp.file";
            try
            {
                // An existing tmp.file is removed first because FileMode.CreateNew below throws if
                // the file exists. A failed delete is ignored here and then surfaces as that
                // exception.
                if (File.Exists(filename2))
                    File.Delete(filename2);
            }
            catch (Exception)
            {

            }

            try
            {

                FileStream fs = File.Open(filename, FileMode.Open);
                BinaryReader br = new BinaryReader(fs);


                FileStream fos = File.Open(filename2, FileMode.CreateNew);
                BinaryWriter bw = new BinaryWriter(fos);

                byte[] bytes = br.ReadBytes(MESSAGE_SIZE);
                if (bytes == null)
                {
                    Logger.Error("Failed to open file " + filename);
                    return;
                }

                while (bytes != null && bytes.Length == MESSAGE_SIZE)
                {
                    // Filtering looks at the type byte alone and does no checksum test, so corrupt
                    // messages of any other type are kept.
                    if (bytes[MESSAGE_TYPE_INDEX] != (byte)IONODEMESSAGES.DEBUG && bytes[MESSAGE_TYPE_INDEX] != (byte)IONODEMESSAGES.STATE_CHANGE)
                        bw.Write(bytes);
                    bytes = br.ReadBytes(MESSAGE_SIZE);
                }
                br.Close();
                fs.Close();
                bw.Close();
                fos.Close();
                // Passing true lets the copy overwrite the source file; tmp.file itself stays on
                // disk afterwards.
                File.Copy(filename2, filename, true);

            }
            catch (Exception ex)
            {
                Logger.Error("RemoveDebug " + ex);
            }

        }

        /// <summary>
        /// Used to determine the major/minor/build for a file
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        internal string GetFirmware(string filename)
        {
            try
            {
                // Only the first message of the file is parsed. It must be a startup message with
                // a valid checksum; otherwise Logs is empty or holds another type, the line below
                // throws, and the result is N/A. Parsing also sets serial_, mStartLog and the
                // firmware flags, and leaves the startup entry in Logs.
                FileStream fs = File.Open(filename, FileMode.Open);
                BinaryReader br = new BinaryReader(fs);

                byte[] bytes = br.ReadBytes(MESSAGE_SIZE);

                // Clearing first makes the startup entry land at index 0. Unlike Reset, this keeps
                // all other parser state.
                Logs.Clear();

                ParseOneLog(bytes);
                br.Close();
                fs.Close();
                IONStartLog fw = (IONStartLog)Logs[0];
                return fw.major + "." + fw.minor + "." + fw.build;
            }
            catch (Exception ex)
            {
                Logger.Error("GetFirmware() " + ex);
                return "N/A";
            }
        }

        /// <summary>
        /// Take given log data array, and parse it just enough to get a timestamp if its available.
        /// </summary>
        /// <param name="data">Raw log bytes array</param>
        /// <returns></returns>
        public long GetTimestamp(byte[] data)
        {
            // Scans the buffer message by message and stops at the first GPS or RTC message that
            // yields a nonzero time, which it returns in seconds. ProcessGPS and ProcessRTC are
            // called with an FRT of zero, and no checksum is checked. The result is zero when no
            // message qualifies.
            long timestamp = 0;
            for (int i = 0; (i + MESSAGE_SIZE) < data.Length && (timestamp == 0); i += MESSAGE_SIZE)
            {
                byte[] bytes = Util.GetBytes(data, i, i + MESSAGE_SIZE);
                if (bytes[MESSAGE_TYPE_INDEX] == (byte)IONODEMESSAGES.GPS_UPDATE)
                    timestamp = ProcessGPS(bytes, 0);

                if (bytes[MESSAGE_TYPE_INDEX] == (byte)IONODEMESSAGES.RTC_UPDATE)
                    timestamp = ProcessRTC(bytes, 0);
            }

            if (timestamp != 0)
            {
                // Make sure we remove the ION100Log decoded from the single open as that will cause issues if this is used by a system already.
                if (Logs != null && Logs.Count > 0)
                {
                    // Those calls append the entry they decode to Logs, so the last entry is
                    // removed again when it is a GPS or RTC entry.
                    if (Logs[Logs.Count - 1].GetType() == typeof(IONGpsLog) || Logs[Logs.Count - 1].GetType() == typeof(RealTimeClock))
                    {
                        Logs.RemoveAt(Logs.Count - 1);
                    }
                }

            }

            return timestamp;
        }

        void LogLowBatteryVoltage(string filename)
        {
            try
            {
                if (Logs == null || Logs.Count < 2)
                    return;

                int lowVoltage = -1;
                for (int i = 0; i < Logs.Count; i++)
                {
                    if (Logs[i].GetType() != typeof(SystemStatus))
                        continue;
                    SystemStatus ss = (SystemStatus)Logs[i];
                    if (lowVoltage == -1 || ss.batteryMilliVoltage < lowVoltage)
                    {
                        lowVoltage = ss.batteryMilliVoltage;
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Error("LogLowBatteryVoltage(" + filename + ") " + ex);
            }
        }


        /// <summary>
        /// Sets start_t and end_t, in whole seconds, from the first and last entries in list order,
        /// which need not be the earliest and latest times. With fewer than two entries, the fresh
        /// IONStats defaults stay. ParseFile calls this after its FRT processing step.
        /// </summary>
        void UpdateStatistics()
        {
            if (Logs == null || Logs.Count < 2)
                return;

            ION100Log lFirst = Logs[0];
            ION100Log lLast = Logs[Logs.Count - 1];

            statistics_.start_t = (int)(lFirst.time_tMs / 1000);
            statistics_.end_t = (int)(lLast.time_tMs / 1000);

        }


        /// <summary>
        /// Checks one message and dispatches it by type byte to a Process method that appends
        /// entries to Logs. It returns false for a null input, an input shorter than two bytes, a
        /// checksum mismatch or an unrecognised type. Otherwise it returns true, even for types
        /// that are only counted or ignored, and for decoders that log an error and add nothing.
        /// </summary>
        public bool ParseOneLog(byte[] msg)
        {
            if (msg == null || msg.Length < 2)
                return false;

            //Check checksum
            int chktmp = 0;
            // The checksum is the low byte of the sum of every byte except the last. Example:
            // bytes summing to 0x1234 must end in 0x34.
            for (int k = 0; k < (msg.Length - 1); k++)
                chktmp += msg[k];

            if ((byte)chktmp != msg[msg.Length - 1])
            {
                badchecksum++;
                return false;
            }

            // FRT is bytes 2 and 3 read with BitConverter, so in host byte order, which is
            // little-endian on the usual platforms.
            ushort frt = BitConverter.ToUInt16(msg, 2);

            // This runs before the switch, so for id 8 a type byte from 20 to 51 always means
            // ARINC 717, even when it equals another message type.
            if (msg[MESSAGE_ID_INDEX] == ARINC717MESSAGEID && msg[MESSAGE_TYPE_INDEX] >= 20 && msg[MESSAGE_TYPE_INDEX] <= 51)
            {
                ProcessArinc717(msg, frt);

                return true;
            }

            switch (msg[MESSAGE_TYPE_INDEX])
            {
                case (byte)IONODEMESSAGES.GPS_UPDATE:
                    ProcessGPS(msg, frt);
                    break;
                case (byte)IONODEMESSAGES.RTC_UPDATE:
                    ProcessRTC(msg, frt);
                    break;
                // Gyrometer messages are accepted, but nothing is recorded, not even a count.
                case (byte)IONODEMESSAGES.GYROMETER:
                    break;
                case (byte)IONODEMESSAGES.STATIC_PRESSURE:
                    ProcessStaticPressure(msg, frt);
                    break;
                case (byte)IONODEMESSAGES.PITOT_PRESSURE:
                    ProcessPitotPressure(msg, frt);
                    break;
                /*  Log ID for debug information on BSSLOG.TXT/BSSLOG_B.TXT is 2. */
                case (byte)IONODEMESSAGES.DEBUG: // This message can also be interpreted as a fault message.
                    // Only debug messages whose id byte is 1 are decoded as text. Other messages
                    // of this type are accepted and dropped.
                    if (msg[0] == 1)
                        ProcessDebug(msg);
                    break;
                /*  Log ID for startup information on BSSLOG.TXT/BSSLOG_B.TXT is 1. */
                case (byte)IONODEMESSAGES.STARTUP:
                    ProcessStartup(msg, frt);
                    break;
                case (byte)IONODEMESSAGES.ATTITUDE_START_FIRST:
                case (byte)IONODEMESSAGES.ATTITUDE_START_SECOND:
                    ProcessAttitudeStart(msg);
                    break;
                case (byte)IONODEMESSAGES.FINISH:
                    ProcessFinish(msg, frt);
                    break;
                case (byte)IONODEMESSAGES.SYSTEM_STATUS:
                    ProcessSystemStatus(msg, frt);
                    break;
                case (byte)IONODEMESSAGES.DIGITAL_UPDATE:
                    ProcessIOUpdate(msg, frt);
                    break;
                case (byte)IONODEMESSAGES.STATE_CHANGE:
                    ProcessStateChange(msg, frt);
                    break;
                // This type is counted as garbage but still returns true, unlike the default case.
                case (byte)IONODEMESSAGES.SENSOR_DATA20HZ:
                    statistics_.garbage_++;
                    break;
                /* Log ID for accelerometer reading on BSSLOG.TXT/BSSLOG_B.TXT log is 6. */
                case (byte)IONODEMESSAGES.ACCEL_UPDATE_20HZ:
                    ProcessAccel(msg, frt, AccelUpdate.HzEnum.a20hz);
                    break;
                /*  Log ID for bump on BSSLOG.TXT/BSSLOG_B.TXT log is 7. */
                case (byte)IONODEMESSAGES.ACCEL_UPDATE_BUMP:
                    // Bump and freefall messages are only counted; no entry is added.
                    statistics_.accelbump++;
                    break;
                /*  Log ID for accelerometer freefall detection on BSSLOG.TXT/BSSLOG_B.TXT log is 8. */
                case (byte)IONODEMESSAGES.ACCEL_UPDATE_FREEFALL:
                    statistics_.accelfreefall++;
                    break;
                /*  Log ID for 10 hz acclerometer reading on BSSLOG.TXT/BSSLOG_B.TXT log is 9. */
                case (byte)IONODEMESSAGES.ACCEL_UPDATE_10HZ:
                    ProcessAccel(msg, frt, AccelUpdate.HzEnum.a10hz);
                    statistics_.accel10hz++;
                    break;
                /*  Log ID for 2 hz acclerometer reading on BSSLOG.TXT/BSSLOG_B.TXT log is 10. */
                case (byte)IONODEMESSAGES.ACCEL_UPDATE_2HZ:
                    ProcessAccel(msg, frt, AccelUpdate.HzEnum.a2hz);
                    statistics_.accel2hz++;
                    break;
                /*  Log ID for attitude data on BSSLOG.TXT/BSSLOG_B.TXT log is 12. */
                case (byte)IONODEMESSAGES.ATTITUDE:
                    ProcessAttitude(msg, frt);
                    break;
                /*  Log ID for the ARINC429 interface on BSSLOG.TXT/BSSLOG_B.TXT is 13. */
                case (byte)IONODEMESSAGES.ARINC429:
                    statistics_.arc429tot++;
                    ProcessArinc429(msg, frt);
                    break;
                case (byte)IONODEMESSAGES.MAGNETOMETER:
                    ProcessMagnetometer(msg, frt);
                    break;
                case (byte)IONODEMESSAGES.PORT_A_INPUT:
                    ProcessPort(msg, frt, IONODEMESSAGES.PORT_A_INPUT);
                    break;
                case (byte)IONODEMESSAGES.PORT_B_INPUT:
                    ProcessPort(msg, frt, IONODEMESSAGES.PORT_B_INPUT);
                    break;
                case (byte)IONODEMESSAGES.PORT_C_INPUT:
                    ProcessPort(msg, frt, IONODEMESSAGES.PORT_C_INPUT);
                    break;
                case (byte)IONODEMESSAGES.ARINC_429_CH_A:
                    ProcessArinc429Compact(msg, frt, IONODEMESSAGES.ARINC_429_CH_A);
                    break;
                case (byte)IONODEMESSAGES.ARINC_429_CH_B:
                    ProcessArinc429Compact(msg, frt, IONODEMESSAGES.ARINC_429_CH_B);
                    break;
                // Type 65 is decoded only for firmware major exactly 2, or major 1 with build 37
                // or later. For any other firmware, including before a startup message, it is
                // accepted and dropped.
                case 65:
                    if ((mStartLog != null) && ((mStartLog.major == 2
                        ) || ((mStartLog.major == 1) && (mStartLog.build >= 37))))
                    {
                        // The raw type byte is passed through and becomes the entry's logType.
                        ProcessArinc717Rev2(msg, frt, (IONODEMESSAGES)msg[MESSAGE_TYPE_INDEX]);
                    }
                    break;
                case (byte)IONODEMESSAGES.ADXL355:
                    ProcessADXL355(msg, frt);
                    break;
                /* Default case, if a log ID is not recognized then number of garbage logs is incremented. */
                default:
                    // Each unknown message raises the garbage count every time, but its type
                    // appears in unrecognzied_ only once.
                    statistics_.garbage_++;
                    if (!unrecognzied_.Contains(msg[1]))
                        unrecognzied_.Add(msg[1]);
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Keeps packed ARINC 717 words. Payload byte 24 is the word count and byte 25 the
        /// subframe, with zero meaning no sync. Each word takes 1.5 bytes, so the data length is
        /// the count times 1.5, rounded up: 12 words need 18 bytes and 13 words need 20. Counts
        /// above 18 need more than the 27 payload bytes, so Array.Copy throws, which ParseFile
        /// catches.
        /// </summary>
        private void ProcessArinc717Rev2(byte[] msg, ushort frt, IONODEMESSAGES messageId)
        {
            byte[] payload = GetPayload(msg);
            statistics_.arc717++;

            Arinc717Rev2 arinc = new Arinc717Rev2();
            arinc.logType = messageId;
            arinc.normFrt = frt;
            arinc.WordCount = payload[24];
            arinc.Subframe = payload[25];
            arinc.NoSync = payload[25] == 0;

            int byteCount = (int)Math.Ceiling(arinc.WordCount * 1.5);
            arinc.Data = new byte[byteCount];

            Array.Copy(payload, arinc.Data, byteCount);

            Logs.Add(arinc);
        }

        /// <summary>
        /// Take the given seconds since start of the loop, and craft a real time clock log and save it
        /// Later date times will be generated from this fake clock and relative seconds
        /// </summary>
        /// <param name="time_t"></param>
        /// <param name="frt"></param>
        /// <returns></returns>
        long InsertFakeRTC(int time_t, ushort frt)
        {
            // Create fake RTC update log as if it came from the firmware.
            RealTimeClock rtc2 = new RealTimeClock();
            // Old and new time are both the given seconds, so the entry records a clock value with
            // no jump. It is added only when the time lies between its own fixed lower bound and
            // one day past now. The seconds are returned whether or not the entry was added.
            rtc2.logType = IONODEMESSAGES.RTC_UPDATE;
            rtc2.normFrt = frt;
            rtc2.old_time_t = time_t;
            rtc2.new_time_t = time_t;
            rtc2.time_tMs = time_t * 1000L;
            #region  Sanity check timestamp, because these values get used in computing the rest of the timestamps continuously, they need to be good.
            if (time_t > 1370044800 && time_t < MaxValidTime_t()) //2013 - 06/01/2013 through one day past the current time
                Logs.Add(rtc2);
            #endregion

            return time_t;
        }
        /// <summary>
        /// Reads the old and new clock values as big-endian seconds from payload bytes 0 to 3 and 4
        /// to 7. Masking the top byte with 127 clears the sign bit, so both are non-negative; for
        /// example, bytes 0x80 00 01 00 give 256. The entry is added only when the new time lies
        /// between a fixed lower bound and one day past now, but the new time is returned either
        /// way.
        /// </summary>
        long ProcessRTC(byte[] msg, ushort frt)
        {
            RealTimeClock rtc = new RealTimeClock();
            rtc.logType = IONODEMESSAGES.RTC_UPDATE;
            rtc.normFrt = frt;

            byte[] payload = GetPayload(msg);
            if (payload == null || payload.Length < 8)
            {
                Logger.Error("Failed to extract RTC values");
                return 0;
            }


            rtc.old_time_t = ((127 & payload[0]) << 24) + (payload[1] << 16) + (payload[2] << 8) + (payload[3]);
            rtc.new_time_t = ((127 & payload[4]) << 24) + (payload[5] << 16) + (payload[6] << 8) + (payload[7]);

            #region  Sanity check timestamp, because these values get used in computing the rest of the timestamps continuously, they need to be good.
            if (rtc.new_time_t > 1356998400 && rtc.new_time_t < MaxValidTime_t()) //2013 - 01/01/2013 through one day past the current time
                Logs.Add(rtc);
            #endregion

            return rtc.new_time_t;
        }

        /// <summary>
        /// Upper bound for accepted clock values: the helper's current UTC value divided by 1000 to
        /// get seconds, plus 86400 seconds, which is one day.
        /// </summary>
        private static long MaxValidTime_t()
        {
            return Calvarex.Common.Utilities.DateUtil.DateTimeToUnixTimeStamp(DateTime.UtcNow) / 1000 + 86400;
        }

        /// <summary>
        /// Returns all debug text accumulated so far, including text from earlier calls on this
        /// parser.
        /// </summary>
        public string DebugString { get { return DebugBuilder.ToString(); } }

        /// <summary>
        /// Copies payload bytes as ASCII up to the first zero byte or the end of the 27-byte
        /// payload, turning each line feed into a carriage return plus line feed. Example: bytes
        /// 'A', 10, 'B', 0 append A, CR, LF, B.
        /// </summary>
        void ProcessDebug(byte[] msg)
        {
            List<byte> chars = new List<byte>();
            int i = 0;
            for (i = 0; i < PAYLOAD_SIZE; i++)
            {
                byte b = msg[PAYLOAD_START + i];
                if (b == 0)
                    break;
                else if (b == 10)
                {
                    chars.Add(13);
                    chars.Add(10);
                }
                else
                    chars.Add(b);
            }

            DebugBuilder.Append(Encoding.ASCII.GetString((chars.ToArray())));

        }

        /// <summary>
        /// Decodes four 16-bit readings from payload bytes 0 to 7. On firmware with milli-PSI
        /// support it reads two more from bytes 8 to 11; on older firmware the milli-PSI fields are
        /// the plain values times ten.
        /// </summary>
        void ProcessPitotPressure(byte[] msg, ushort frt)
        {

            PitotPressure pitot = new PitotPressure();
            pitot.logType = IONODEMESSAGES.PITOT_PRESSURE;
            pitot.normFrt = frt;

            byte[] payload = GetPayload(msg);
            if (payload == null || payload.Length < 6)
            {
                Logger.Error("Failed to extract PitotPressure values");
                return;
            }

            // Building a big-endian value and then swapping it amounts to a little-endian read on
            // little-endian hosts. Example: bytes 0x34, 0x12 give 0x3412, which SwapInt16 turns
            // into 0x1234.
            pitot.filtered = SwapInt16((payload[0] << 8) + payload[1]);
            pitot.instantaneous = SwapInt16((payload[2] << 8) + payload[3]);
            pitot.temperature = SwapInt16((payload[4] << 8) + payload[5]);
            pitot.raw = SwapInt16((payload[6] << 8) + payload[7]);



            // Firmware is judged from mStartLog, so pressure messages seen before any startup
            // message are decoded the old way.
            if (mStartLog != null && (mStartLog.major >= 2 || (mStartLog.major == 1 && mStartLog.build > FW1_MILLI_PSI_SUPPORT)))
            {
                // New version w/ milliPSI
                pitot.filtered_mPsi = SwapInt16((payload[8] << 8) + payload[9]);
                pitot.instantaneous_mPsi = SwapInt16((payload[10] << 8) + payload[11]);
            }
            else
            {
                // Emulating old version, just multiply by 10.
                pitot.filtered_mPsi = (short)(pitot.filtered * 10);
                pitot.instantaneous_mPsi = (short)(pitot.instantaneous * 10);
            }

            Logs.Add(pitot);
            statistics_.pitot++;
        }

        /// <summary>
        /// Same layout and firmware rule as ProcessPitotPressure; only the entry type and the
        /// counter differ.
        /// </summary>
        void ProcessStaticPressure(byte[] msg, ushort frt)
        {
            StaticPressure staticp = new StaticPressure();
            staticp.logType = IONODEMESSAGES.STATIC_PRESSURE;
            staticp.normFrt = frt;

            byte[] payload = GetPayload(msg);
            if (payload == null || payload.Length < 6)
            {
                Logger.Error("Failed to extract StaticPressure values");
                return;
            }

            staticp.filtered = SwapInt16((payload[0] << 8) + payload[1]);
            staticp.instantaneous = SwapInt16((payload[2] << 8) + payload[3]);
            staticp.temperature = SwapInt16((payload[4] << 8) + payload[5]);
            staticp.raw = SwapInt16((payload[6] << 8) + payload[7]);

            if (mStartLog != null && (mStartLog.major >= 2 || (mStartLog.major == 1 && mStartLog.build > FW1_MILLI_PSI_SUPPORT)))
            {
                // New version w/ milliPSI
                staticp.filtered_mPsi = SwapInt16((payload[8] << 8) + payload[9]);
                staticp.instantaneous_mPsi = SwapInt16((payload[10] << 8) + payload[11]);
            }
            else
            {
                // Emulating old version, just multiply by 10.
                staticp.filtered_mPsi = (short)(staticp.filtered * 10);
                staticp.instantaneous_mPsi = (short)(staticp.instantaneous * 10);
            }

            Logs.Add(staticp);
            statistics_.pressure++;
        }

        /// <summary>
        /// Truncates the value to Int16, then reverses its two bytes. Example: 0x3412 becomes
        /// 0x1234, and 0x00FF becomes 0xFF00, read back as -256.
        /// </summary>
        public static short SwapInt16(int inValue)
        {
            byte[] data = BitConverter.GetBytes((Int16)inValue);
            Array.Reverse(data);
            return (BitConverter.ToInt16(data, 0));
        }

        public static ushort SwapUInt16(int inValue)
        {
            byte[] data = BitConverter.GetBytes(inValue);
            Array.Reverse(data);
            return (BitConverter.ToUInt16(data, 0));
        }

        public static double SwapUInt32(float inValue)
        {
            byte[] data = BitConverter.GetBytes(inValue);
            Array.Reverse(data);
            return (data[0] << 24) + (data[1] << 16) + (data[2] << 8) + data[3];
        }

        /// <summary>
        /// Keeps five payload bytes: byte 4 is the channel, and byte 3 passes through
        /// Arinc429Mangler.Reverse to give the label. A channel of 2 counts toward channel two;
        /// every other value counts toward channel one.
        /// </summary>
        void ProcessArinc429(byte[] msg, ushort frt)
        {
            Arinc429 arinc = new Arinc429();
            arinc.logType = IONODEMESSAGES.ARINC429;
            arinc.normFrt = frt;
            arinc.payload = GetBytes(msg, PAYLOAD_START, 5);

            if (arinc.payload == null || arinc.payload.Length < 5)
            {
                Logger.Error("Failed to extract Arinc429 values");
                return;
            }
            arinc.channel = arinc.payload[4];
            if (arinc.channel == 2)
                statistics_.arc429ch2++;
            else
                statistics_.arc429ch1++;
            arinc.label = Arinc429Mangler.Reverse(arinc.payload[3]);
            Logs.Add(arinc);
        }

        /// <summary>
        /// Holds four ARINC 429 records packed as six-byte groups starting at byte 4. Each record
        /// is a four-byte word read big-endian and a two-byte timestamp in host byte order. Words
        /// start at 4, 10, 16 and 22, timestamps at 8, 14, 20 and 26, and byte 28 is stored as the
        /// count. The channel comes from the message type: A maps to 1 and B to 2.
        /// </summary>
        void ProcessArinc429Compact(byte[] msg, ushort frt, IONODEMESSAGES channel)
        {
            Arinc429Compact c = new Arinc429Compact();
            c.logType = channel;
            c.normFrt = frt;
            c.channel = (byte)(channel == IONODEMESSAGES.ARINC_429_CH_A ? 1 : 2);
            for (int it = 0; it < 4; it++)
            {
                byte[] b = new byte[4];
                Array.Copy(msg, 4 + it * 6, b, 0, 4);
                // Reversing before BitConverter.ToUInt32 makes the read big-endian on
                // little-endian hosts. Example: bytes 01 02 03 04 give 0x01020304.
                Array.Reverse(b);
                c.payloads[it] = BitConverter.ToUInt32(b, 0);
                c.timestamps[it] = BitConverter.ToUInt16(msg, 8 + it * 6);
            }
            c.count = msg[28];
            Logs.Add(c);
        }

        /// <summary>
        /// Reads six 32-bit floats from bytes 4 to 27: yaw, pitch and roll, then three acceleration
        /// axes.
        /// </summary>
        void ProcessAttitude(byte[] msg, ushort frt)
        {
            Attitude attitude = new Attitude();
            attitude.logType = IONODEMESSAGES.ATTITUDE;
            attitude.normFrt = frt;

            if (msg.Length < 16)
            {
                Logger.Error("Failed to extract Attitude values");
                return;
            }

            // The floats are stored little-endian, so on a big-endian host they are reversed in
            // place, which changes the caller's buffer.
            if (!BitConverter.IsLittleEndian)//platform is little endian (LSB first)
            {
                for (int it = 0; it < 6; it++)
                {
                    Array.Reverse(msg, 4 + (it * 4), 4);
                }
            }

            attitude.yaw = BitConverter.ToSingle(msg, 4);
            attitude.pitch = BitConverter.ToSingle(msg, 8);
            attitude.roll = BitConverter.ToSingle(msg, 12);
            attitude.accel_x = BitConverter.ToSingle(msg, 16);
            attitude.accel_y = BitConverter.ToSingle(msg, 20);
            attitude.accel_z = BitConverter.ToSingle(msg, 24);

            // T40_ wins over A2009_, so with both set, pitch and roll are swapped and pitch is not
            // negated.
            if (T40_)
            {
                if (!T40Warning)
                    Logger.Warn("Special handing (pitch/roll swap) for aircraft T40...");
                T40Warning = true;
                float tmp = attitude.roll;
                attitude.roll = attitude.pitch;
                attitude.pitch = tmp;
            }
            else if (A2009_ && serial_ == 42009)
            {
                attitude.pitch *= -1;
            }

            Logs.Add(attitude);
            statistics_.attitude++;
        }

        /// <summary>
        /// Same float layout and byte-order handling as ProcessAttitude: three magnetometer axes,
        /// then three gyroscope axes, with no per-aircraft adjustment.
        /// </summary>
        void ProcessMagnetometer(byte[] msg, ushort frt)
        {
            Magnetometer magnetometer = new Magnetometer();
            magnetometer.logType = IONODEMESSAGES.MAGNETOMETER;
            magnetometer.normFrt = frt;

            if (msg.Length < 16)
            {
                Logger.Error("Failed to extract Magnetometer values");
                return;
            }

            if (!BitConverter.IsLittleEndian)//platform is little endian (LSB first)
            {
                for (int it = 0; it < 6; it++)
                {
                    Array.Reverse(msg, 4 + (it * 4), 4);
                }
            }

            magnetometer.magnetometer_x = BitConverter.ToSingle(msg, 4);
            magnetometer.magnetometer_y = BitConverter.ToSingle(msg, 8);
            magnetometer.magnetometer_z = BitConverter.ToSingle(msg, 12);
            magnetometer.gyroscope_x = BitConverter.ToSingle(msg, 16);
            magnetometer.gyroscope_y = BitConverter.ToSingle(msg, 20);
            magnetometer.gyroscope_z = BitConverter.ToSingle(msg, 24);

            Logs.Add(magnetometer);
            statistics_.magnetometer++;
        }

        float Little2BigEndian(byte[] bytes, int start)
        {
            return BitConverter.ToSingle(new byte[] { bytes[start], bytes[start + 1], bytes[start + 2], bytes[start + 3] }, 0);
        }

        /// <summary>
        /// Each IO message yields two entries, digital then analog, added only after both decode
        /// without error. If any read throws, neither is added and the message is logged. Inputs
        /// are a big-endian 16-bit value from payload bytes 0 and 1, outputs are byte 3, and byte 2
        /// is skipped.
        /// </summary>
        void ProcessIOUpdate(byte[] msg, ushort frt)
        {
            try
            {

                DigitalUpdate ionflag = new DigitalUpdate();
                ionflag.logType = IONODEMESSAGES.DIGITAL_UPDATE;
                ionflag.normFrt = frt;
                byte[] payload = GetPayload(msg);
                ionflag.inputs = (UInt16)((payload[0] << 8) | payload[1]);
                ionflag.outputs = payload[3];
                int pos = 4;

                AnalogUpdate analog = new AnalogUpdate(); ;
                analog.logType = IONODEMESSAGES.ANALOG_UPDATE;
                analog.normFrt = frt;
                // Analog words are read little-endian, two bytes each, from payload byte 4 onward,
                // as many as analog.analogs holds.
                for (int i = 0; i < analog.analogs.Length; i++)
                {

                    analog.raw[i] = (ushort)Get2Bytes(payload, pos);
                    ParseAnalog(i, analog);
                    pos += 2;
                }

                Logs.Add(ionflag);
                Logs.Add(analog);

                statistics_.analogditial++;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to parse IO; " + Util.GetString(msg) + " " + ex);
            }
        }

        BitArray MakeBitArray(byte byt)
        {
            return new BitArray(new byte[] { byt });
        }

        /// <summary>
        /// The top two bits of the raw word give the channel type and full scale: 11 is discrete,
        /// 10 is current with a full scale of 20, and 01 is voltage. 00 leaves the stored type as
        /// it was, and every type but current uses 28. The low 12 bits, or 10 on old devices, are
        /// scaled to full scale. Example: 0x4FFF is voltage, 4095 * 28 / 4095 = 28.0; 0x8800 is
        /// current, 2048 * 20 / 4095, about 10.0.
        /// </summary>
        void ParseAnalog(int index, AnalogUpdate au)
        {
            double eng = 28;
            if ((au.raw[index] & 0xC000) == 0xC000)
            {
                au.analogTypes[index] = AnalogUpdate.AnalogTypeEnum.Discrete;
            }
            else if ((au.raw[index] & 0x8000) == 0x8000)
            {
                eng = 20;
                au.analogTypes[index] = AnalogUpdate.AnalogTypeEnum.Current;
            }
            else if ((au.raw[index] & 0x4000) == 0x4000)
            {
                au.analogTypes[index] = AnalogUpdate.AnalogTypeEnum.Voltage;
            }

            float value;
            double max = 4095;

            if (oldObdeNo_)
            {
                max = 1023;
                value = au.raw[index] & 1023;
            }
            else
            {
                value = au.raw[index] & 4095;
            }
            au.analogs[index] = (float)(value * eng / max);
        }

        /// <summary>
        /// Fills accel.values with 16-bit readings in host byte order from successive payload byte
        /// pairs, as many as the array holds. A position at or past the payload end reads as zero.
        /// The caller's rate is stored in hertz.
        /// </summary>
        void ProcessAccel(byte[] msg, ushort frt, AccelUpdate.HzEnum hz)
        {

            try
            {
                AccelUpdate accel = new AccelUpdate();
                accel.logType = IONODEMESSAGES.ACCEL_UPDATE_20HZ; //Typically 0x06
                accel.hertz = hz;
                accel.normFrt = frt;
                byte[] payload = GetPayload(msg);

                int pos = 0;
                for (int i = 0; i < accel.values.Length; i++)
                {
                    accel.values[i] = Extract2Bytes(payload, pos);
                    pos += 2;
                }
                Logs.Add(accel);
                statistics_.accel20hz++;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to parse 20hz; " + Util.GetString(msg) + " " + ex);
            }
        }

        /// <summary>
        /// Assembles a 3x3 rotation matrix from two messages that share the AttitudeStartLog field.
        /// The first type fills rows 0 and 1 from six floats at bytes 4 to 27, and the second fills
        /// row 2 from three floats at bytes 4 to 15. The same object is added to Logs after each
        /// part, and Reset does not clear it.
        /// </summary>
        void ProcessAttitudeStart(byte[] msg)
        {
            byte type = msg[1];
            int pos = PAYLOAD_START;

            // The log is created only when missing, so a second part can complete a matrix whose
            // first part arrived earlier, even in an earlier buffer.
            if (AttitudeStartLog == null)
                AttitudeStartLog = new AttitudeStartLog();
            if (type == (byte)IONODEMESSAGES.ATTITUDE_START_FIRST)
            {
                // First message is only Rotation matrix.
                for (int i = 0; i < 2; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        if (!BitConverter.IsLittleEndian)//platform is little endian (LSB first)
                        {
                            Array.Reverse(msg, pos, 4);
                        }
                        AttitudeStartLog.rotationMatrix[i, j] = BitConverter.ToSingle(msg, pos);
                        pos += 4;
                    }
                }
                // The filter setting is the byte right after the six floats, at byte 28.
                AttitudeStartLog.adxl355Filter = (AttitudeStartLog.ADXL355Filter)msg[pos];
                AttitudeStartLog.firstPart = true;
            }
            else if (type == (byte)IONODEMESSAGES.ATTITUDE_START_SECOND)
            {
                for (int i = 0; i < 3; i++)
                {
                    if (!BitConverter.IsLittleEndian)//platform is little endian (LSB first)
                    {
                        Array.Reverse(msg, pos, 4);
                    }
                    AttitudeStartLog.rotationMatrix[2, i] = BitConverter.ToSingle(msg, pos);
                    pos += 4;
                }
                AttitudeStartLog.secondPart = true;
            }
            else
            {
                Logger.Error("Detected Attitude Log, but msg type was not ATTITUDE_START_FIRST or ATTITUDE_START_SECOND.");
                AttitudeStartLog = null; // Defensively throw away the attitude log object in case it is incomplete.
            }

            Logs.Add(AttitudeStartLog);
        }

        /// <summary>
        /// Maps the filter setting to the FRT spacing between the three samples of an accelerometer
        /// message. The period halves as the rate doubles: 256 at the lowest setting down to 1 at
        /// the 1000 setting. It is 0 for the two highest settings and any unknown value, which
        /// gives all three samples the same FRT.
        /// </summary>
        private long getFilterPeriod(AttitudeStartLog.ADXL355Filter filter)
        {
            switch (filter)
            {
                case AttitudeStartLog.ADXL355Filter.Hz_3_906:
                    return 256; // Value found in Range, 0x00, 0x2B
                case AttitudeStartLog.ADXL355Filter.Hz_7_813:
                    return 128; // Value found in Range, 0x01, 0x2B
                case AttitudeStartLog.ADXL355Filter.Hz_15_625:
                    return 64; // Value found in Range, 0x02, 0x2B
                case AttitudeStartLog.ADXL355Filter.Hz_31_25:
                    return 32; // Value found in Range, 0x03, 0x2B
                case AttitudeStartLog.ADXL355Filter.Hz_62_5:
                    return 16; // Value found in Range, 0x04, 0x2B
                case AttitudeStartLog.ADXL355Filter.Hz_125:
                    return 8; // Value found in Range, 0x05, 0x2B
                case AttitudeStartLog.ADXL355Filter.Hz_250:
                    return 4; // Value found in Range, 0x06, 0x2B
                case AttitudeStartLog.ADXL355Filter.Hz_500:
                    return 2; // Value found in Range, 0x07, 0x2B
                case AttitudeStartLog.ADXL355Filter.Hz_1000:
                    return 1; // Value found in Range, 0x08, 0x2B
                case AttitudeStartLog.ADXL355Filter.Hz_2000:
                    return 0; // Value found in Range, 0x09, 0x2B
                case AttitudeStartLog.ADXL355Filter.Hz_4000:
                    return 0; // Value found in Range, 0x0A, 0x2B
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Decodes three samples of three axes each, every axis a signed 24-bit little-endian
        /// value, so the message uses bytes 4 to 30. Each axis is scaled by 8.192 / 2^19, and x and
        /// z change sign. Example: raw 65536 gives 65536 * 8.192 / 524288 = 1.024.
        /// </summary>
        void ProcessADXL355(byte[] msg, ushort freeRunningTime)
        {
            int payloadStart = PAYLOAD_START;
            #region Adding data logs from the decimation filter logs
            for (int i = 0; i < 3; i++)
            {
                Attitude accel = new Attitude();
                accel.logType = IONODEMESSAGES.ADXL355;
                float accel_x = Get3BytesSignedLittleEndian(msg, payloadStart);
                accel_x = (float)(accel_x * 8.192 / (Math.Pow(2, 19)));
                accel_x *= -1;
                payloadStart = payloadStart + 3;
                float accel_y = Get3BytesSignedLittleEndian(msg, payloadStart);
                accel_y = (float)(accel_y * 8.192 / (Math.Pow(2, 19)));
                payloadStart = payloadStart + 3;
                float accel_z = Get3BytesSignedLittleEndian(msg, payloadStart);
                accel_z = (float)(accel_z * 8.192 / (Math.Pow(2, 19)));
                accel_z *= -1;
                payloadStart = payloadStart + 3;
                
                accel.accel_x = accel_x;
                accel.accel_y = accel_y;
                accel.accel_z = accel_z;

                // Time spreading and rotation happen only once the start matrix is complete.
                // Otherwise the unrotated sample is still added and counted as garbage, with no
                // FRT set here.
                if (AttitudeStartLog != null && AttitudeStartLog.MatrixComplete)
                {
                    AttitudeStartLog.ADXL355Filter filter = AttitudeStartLog.adxl355Filter;
                    // Example: an FRT of 1000 with a period of 16 gives 968, 984 and 1000 for the
                    // three samples.
                    long filterPeriod = getFilterPeriod(filter);
                    accel.normFrt = freeRunningTime - (filterPeriod * (2 - (i % 3))); // FRT reported by the ObdeNo is at the END of the series of 3. So we're counting backwards here to get the correct FRT.
                    float[,] r = AttitudeStartLog.rotationMatrix;
                    // The products use the unrotated values kept in the locals, so each output
                    // axis is the dot product of one matrix row with the original vector.
                    accel.accel_x = accel_x * r[0, 0] + accel_y * r[0, 1] + accel_z * r[0, 2];
                    accel.accel_y = accel_x * r[1, 0] + accel_y * r[1, 1] + accel_z * r[1, 2];
                    accel.accel_z = accel_x * r[2, 0] + accel_y * r[2, 1] + accel_z * r[2, 2];
                }
                else
                {
                    Logger.Error("Missing or incomplete rotation matrix for ADXL355 log.");
                    statistics_.garbage_++;
                }

                Logs.Add(accel);
            }
            #endregion
        }
 
        /// <summary>
        /// Decodes the startup message and stores the firmware state that later messages depend on:
        /// serial_, _build, mStartLog, oldObdeNo_, mFW25OrGreater and mFirmware. Fields are
        /// little-endian: the serial at payload byte 0, the firmware word at 2 and the sequence
        /// number at 4.
        /// </summary>
        void ProcessStartup(byte[] msg, ushort frt)
        {
            try
            {
                IONStartLog start = new IONStartLog();
                start.logType = IONODEMESSAGES.STARTUP;
                start.normFrt = frt;

                byte[] payload = GetPayload(msg);
                serial_ = (UInt16)Get2Bytes(payload, 0);

                // Example: a raw serial of 123 becomes 40123, while 42009 stays 42009.
                serial_ = (UInt16)(serial_ + (serial_ < 40000 ? 40000 : 0));
                UInt16 fw = (UInt16)Get2Bytes(payload, 2);

                start.serial = serial_;
                start.setFirmware(fw); // Hack, but fixes issue w/ Labtools object.

                _build = start.build;

                start.seqNo = (UInt16)Get2Bytes(payload, 4);

                // The extra fields, at payload bytes 6 to 21, are read only when the start log
                // reports that this firmware sends them.
                if (start.startupHasAdditionalFields())
                {
                    start.hwConfig = (UInt16)Get2Bytes(payload, 6);
                    start.bootReason = payload[8];
                    start.flags = payload[9];
                    start.usbFwVer = (UInt16)Get2Bytes(payload, 10);
                    start.imuFwVer = (UInt32)Get4Bytes(payload, 12);
                    start.configRev = (UInt16)Get2Bytes(payload, 16);
                    start.configId = (UInt16)Get2Bytes(payload, 18);
                    start.svnRev = (UInt16)Get2Bytes(payload, 20);
                }

                Logs.Add(start);

                mStartLog = start;
                // Only the raw firmware word marks an old device. Once set, this flag stays set
                // until Reset.
                if (start.firmware > 10000)
                    oldObdeNo_ = true;

                // Example: firmware 1.25 and 2.0 set the flag, 1.24 does not. Like oldObdeNo_, it
                // is set only here and cleared only by Reset.
                if (((start.major == 1) && (start.build >= 25)) ||
                    (start.major >= 2))
                {
                    mFW25OrGreater = true;
                }
                mFirmware = start.major + "." + start.minor + "." + start.build;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to parse Startup; " + Util.GetString(msg) + " " + ex);
            }
        }

        /// <summary>
        /// Builds a 32-bit log count from two little-endian halves around the reason byte: bytes 0
        /// and 1 are the low half, byte 2 is the finish reason, and bytes 3 and 4 are the high
        /// half. Example: low 0x0010 and high 0x0002 give 0x00020010, which is 131088. A CRC from
        /// bytes 6 and 7 is kept only when byte 5 is 1.
        /// </summary>
        void ProcessFinish(byte[] msg, ushort frt)
        {
            try
            {
                IONFinishLog flog = new IONFinishLog();
                flog.logType = IONODEMESSAGES.FINISH;
                flog.normFrt = frt;

                byte[] payload = GetPayload(msg);
                flog.logCount = (ushort)Get2Bytes(payload, 0);

                flog.finishReason = (IONFinishLog.FinishReason)payload[2];

                flog.logCount = flog.logCount | (uint)(Get2Bytes(payload, 3) << 16);

                if (payload[5] == 1)
                {
                    flog.crc = (ushort)Get2Bytes(payload, 6);
                    flog.crcPresent = true;
                }
                Logs.Add(flog);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to parse Finish; " + Util.GetString(msg) + " " + ex);
            }

        }

        /// <summary>
        /// Chooses one of two payload layouts from the latest startup. Build 28 packs its fields
        /// tightly; later builds and any major 2 firmware use a wider layout with a 16-bit power
        /// state and gaps. For any other firmware, and before a startup message, the entry is still
        /// added with every field at its default.
        /// </summary>
        void ProcessSystemStatus(byte[] msg, ushort frt)
        {
            try
            {
                SystemStatus sys = new SystemStatus();
                sys.logType = IONODEMESSAGES.SYSTEM_STATUS;
                sys.normFrt = frt;

                byte[] payload = GetPayload(msg);
                // Build 28 is tested first, so it gets the tight layout even when the major
                // version is 2.
                if (_build == 28)
                {
                    sys.temperature = payload[0];
                    sys.powerState = payload[1];
                    sys.batteryMilliVoltage = (UInt16)Get2Bytes(payload, 2);
                    sys.loggerHealth = (UInt16)Get2Bytes(payload, 4);
                    sys.loggerMode = payload[6];
                    sys.loggerModeReason = payload[7];
                    sys.maxLogBufferUsed = (UInt16)Get2Bytes(payload, 8);
                    sys.wiFiPortStatus = payload[10];
                    sys.wiFiTransferRate = payload[11];
                    sys.wiFiSignalLevel = payload[12];
                    sys.wiFiLinkQuality = payload[13];
                }
                else if (_build > 28 || (mStartLog != null && mStartLog.major >= 2))
                {
                    sys.temperature = payload[0];
                    sys.powerState = (UInt16)Get2Bytes(payload, 1);
                    sys.batteryMilliVoltage = (UInt16)Get2Bytes(payload, 5);
                    sys.loggerHealth = (UInt16)Get2Bytes(payload, 7);
                    sys.loggerMode = payload[11];
                    sys.loggerModeReason = payload[12];
                    sys.maxLogBufferUsed = (UInt16)Get2Bytes(payload, 13);
                    sys.wiFiPortStatus = payload[15];
                    sys.wiFiTransferRate = payload[16];
                    sys.wiFiSignalLevel = payload[17];
                    sys.wiFiLinkQuality = payload[18];
                }

                Logs.Add(sys);

            }
            catch (Exception ex)
            {
                Logger.Error("Failed to parse System Status; " + Util.GetString(msg) + " " + ex);
            }

        }

        /// <summary>
        /// Keeps the whole message as the entry's bytes; the caller's array is shared, not copied.
        /// </summary>
        void ProcessStateChange(byte[] msg, ushort frt)
        {
            try
            {
                IONStateChng sc = new IONStateChng();
                sc.logType = IONODEMESSAGES.STATE_CHANGE;
                string state = "";
                for (int i = 0; i < msg.Length; i++)
                {
                    state += ((char)msg[i]) + "";
                }
                sc.bytes = msg;
                sc.normFrt = frt;

                Logs.Add(sc);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to parse State Change; " + Util.GetString(msg) + " " + ex);
            }
        }

        /// <summary>
        /// Decodes a GPS reading and returns its time in seconds, or 0 when the reading is not
        /// accepted, in which case nothing is added. A reading is added and counted only if it
        /// passes the device-specific status checks, is not before a fixed lower bound, and does
        /// not fall exactly on a UTC midnight. Any exception while decoding is logged and also
        /// returns 0.
        /// </summary>
        long ProcessGPS(byte[] msg, ushort frt)
        {
            try
            {
                byte[] payload = GetPayload(msg);
                // withoutAge holds payload bytes 1 to 17, so each of its indexes is one less than
                // the matching payload index.
                byte[] withoutAge = GetBytes(payload, 1, 17);
                int age;
                int altitudeSubMetre = 0;

                // Firmware 2 sends the age in whole seconds in byte 18, stored here as
                // milliseconds, and sub-metre altitude in the low nibble of byte 19. Older
                // firmware sends a little-endian 16-bit age in tens of milliseconds. Example:
                // bytes 0x2C and 0x01 give 300 * 10 = 3000.
                if (mFirmware.StartsWith("2"))
                {
                    age = payload[18] * 1000;
                    altitudeSubMetre = (payload[19] & 0x0F);//drop the higher order 4bit.
                }
                else
                {
                    age = (UInt16)((payload[19] << 8) + payload[18]) * 10;  //10*Age(ms)  Age = number of milliseconds since gps was hardware timestamped
                }

                // Little-endian seconds from payload bytes 20 to 23; only the fake-status path
                // below uses this value.
                int gpsLocationUpdateTimestamp = (payload[23] << 24) + (payload[22] << 16) + (payload[21] << 8) + (payload[20]); //Used for GPS updates.
                IONGpsLog loc = new IONGpsLog();
                loc.age = age;
                loc.altitudeSubMetre = altitudeSubMetre;
                loc.logType = IONODEMESSAGES.GPS_UPDATE;
                // Seconds since the epoch, big-endian from payload bytes 14 to 17, with the top
                // bit cleared.
                int new_time_t = ((127 & withoutAge[13]) << 24) + (withoutAge[14] << 16) + (withoutAge[15] << 8) + (withoutAge[16]);
                // Payload byte 25 counts tens of milliseconds, so 50 means 500 ms.
                int subSecondMs = 10 * payload[25];
                loc.normFrt = frt;
                // On firmware 1.25 or later the sub-second byte refines the time; otherwise the
                // GPS age is added instead. Example: 1000 seconds with byte 25 at 50 gives 1000500
                // ms.
                if (mFW25OrGreater)
                {
                    loc.time_tMs = (new_time_t * 1000L) + subSecondMs;
                }
                else
                {
                    loc.time_tMs = (new_time_t * 1000L) + loc.age;
                }

                // Calbefen is 28 bits: payload bytes 1 to 3 plus the high nibble of byte 4.
                // Longitude is the low nibble of byte 4 plus bytes 5 to 7, also 28 bits.
                uint calvarex = (uint)(withoutAge[0] << 20) + (uint)(withoutAge[1] << 12) + (uint)(withoutAge[2] << 4) + (uint)(withoutAge[3] >> 4);
                uint lon = (uint)((withoutAge[3] & 0x0F) << 24) + (uint)(withoutAge[4] << 16) + (uint)(withoutAge[5] << 8) + (uint)(withoutAge[6]);

                int calvarexDir = 1, lonDir = 1;
                // Raw calbefen is an offset from 54000000 in units of 1/600000 degree. Below the
                // offset it is positive, above it negative. Example: raw 0 gives 54000000 / 600000
                // = 90.0, and raw 54600000 gives -1.0.
                if (calvarex < 54000000)
                {
                    calvarex = 54000000 - calvarex;
                }
                else
                {
                    calvarexDir = -1;
                    calvarex = calvarex - 54000000;
                }
                double latd = calvarex / 600000.0;

                // Longitude above half of 216000000 wraps to a negative value. Example: raw 600000
                // gives 1.0, and raw 215400000 gives -1.0.
                if (lon > 108000000)
                {
                    lonDir = -1;
                    lon = 216000000 - lon;
                }
                double lond = lon / 600000.0;

                loc.calbefen = latd * calvarexDir;
                loc.longitude = lond * lonDir;

                // Altitude is a big-endian 16-bit value from payload bytes 8 and 9, reduced by a
                // fixed 304.
                int h = (withoutAge[7] << 8) + (withoutAge[8]);

                loc.altitude = h - 304;

                // The low bit of this byte is dropped before the tenths scaling below. Example: 31
                // gives 15, stored as 1.5.
                int hdop = withoutAge[9] >> 1;//Divided by 2. see below

                // Speed is 12 bits: payload byte 11, then the high nibble of byte 12. Heading is
                // also 12 bits: the low nibble of byte 12, then byte 13.
                int gsp = (withoutAge[10] << 4) + ((withoutAge[11] & 0xF0) >> 4);
                loc.speed = gsp;
                loc.head = ((withoutAge[11] & 0x0F) << 8) + withoutAge[12];

                //hdop
                loc.hdop = (float)(hdop / 10.0); //Divided by 20 according to document "Interpreting ObdeNo log"

                //vdop
                loc.vdop = (float)(payload[26] / 10.0); //Divided by 10 according to document "Interpreting ObdeNo log"


                // Old devices accept a reading only when payload byte 0 is zero.
                if (oldObdeNo_ && payload[0] != 0)
                    return 0;

                // Newer devices use the status in payload byte 24. A fake status on builds from
                // ExtendedStartupGps onward becomes a clock entry instead of a position, and any
                // status other than 2 is rejected.
                if (!oldObdeNo_)
                {
                    // 2.4.18 and up will produce these on ground without a gps lock.
                    if (payload[24] == (byte)IONGpsLog.GPSFixType.fake && _build >= IONStartLog.ExtendedStartupGps)
                        return InsertFakeRTC(gpsLocationUpdateTimestamp, frt);

                    if (payload[24] != GOODGPS)
                        return 0;
                }
                // These time checks apply to both device kinds and run after the status checks, so
                // the fake-status path skips them and is bounded only by InsertFakeRTC.
                if (new_time_t < 1325376000 /*1Jan1/2012*/)
                    return 0;

                // Whole multiples of 86400 are exact UTC midnights.
                if (new_time_t % 86400 == 0     //If IONG100 has problem at Midnight, the Data is wrong
                    )
                    return 0;
                statistics_.gps++;
                Logs.Add(loc);
                // The return uses the millisecond time, so the sub-second part or the age can
                // carry it into the next second.
                return loc.time_tMs / 1000;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to parse GPS; " + Util.GetString(msg) + " " + ex);
                return 0;
            }
        }

        /// <summary>
        /// Passes port bytes through unchanged: payload byte 0 is the length, and the data follows
        /// it. The payload is 27 bytes, so only lengths from 1 to 26 are accepted; any other length
        /// is logged and nothing is added.
        /// </summary>
        void ProcessPort(byte[] msg, ushort frt, IONODEMESSAGES port)
        {
            try
            {
                PortDataEntry pde = new PortDataEntry();
                pde.logType = port;
                pde.normFrt = frt;

                byte[] payload = GetPayload(msg);
                pde.length = payload[0];

                /// This is generic for now...  which seems ok, because
                /// it's just passing the bytes through, with some length checking
                if (pde.length > 0 && pde.length < 257 && pde.length <= payload.Length - 1)
                {
                    pde.data = new byte[pde.length];
                    Array.Copy(payload, 1, pde.data, 0, pde.length);
                    Logs.Add(pde);
                }
                else
                {
                    Logger.Error("Corrupt length for Port log: " + payload[0]);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to parse Port data; " + Util.GetString(msg) + " " + ex);
            }
        }

        /// <summary>
        /// Keeps the whole 27-byte payload and the type byte, from 20 to 51, without checking
        /// length or content.
        /// </summary>
        void ProcessArinc717(byte[] msg, ushort frt)
        {
            statistics_.arc717++;

            Arinc717 arinc = new Arinc717();
            arinc.logType = IONODEMESSAGES.ARINC717;
            arinc.msgType = msg[MESSAGE_TYPE_INDEX];
            arinc.normFrt = frt;
            arinc.data = GetPayload(msg);

            Logs.Add(arinc);

        }
        #endregion

        #region Extract Helper Functions
        /// <summary>
        /// Reads a 16-bit value in host byte order. A start at or past the end of the input gives 0
        /// instead of throwing.
        /// </summary>
        Int16 Extract2Bytes(byte[] input, int location)
        {
            if (location >= input.Length)
                return 0;
            return BitConverter.ToInt16(input, location);
        }

        /// <summary>
        /// Little-endian 16-bit read with no bounds check. Example: bytes 0x34, 0x12 give 0x1234.
        /// </summary>
        Int32 Get2Bytes(byte[] msg, int location)
        {
            return (msg[location + 1] << 8) | msg[location];
        }

        /// <summary>
        /// Sign-extends a little-endian 24-bit value by subtracting 2^24 when its top bit is set.
        /// Example: FF FF FF gives 16777215 - 16777216 = -1, and 00 00 80 gives -8388608.
        /// </summary>
        Int32 Get3BytesSignedLittleEndian(byte[] msg, int location)
        {
            int value = (msg[location + 2] << 16) + (msg[location + 1] << 8) + (msg[location]);
            if ((msg[location + 2] & 0x80) == 0x80)
                value += -16777216;
            return value;
        }
        /// <summary>
        /// Little-endian 32-bit read; a top byte of 0x80 or more yields a negative Int32.
        /// </summary>
        Int32 Get4Bytes(byte[] msg, int location)
        {

            return (msg[location + 3] << 24) + (msg[location + 2] << 16) + (msg[location + 1] << 8) + (msg[location]);
        }

        /// <summary>
        /// Returns bytes 4 to 30, leaving out the id, type, FRT and checksum.
        /// </summary>
        byte[] GetPayload(byte[] msg)
        {
            return GetBytes(msg, PAYLOAD_START, PAYLOAD_SIZE);
        }

        /// <summary>
        /// Always returns an array of exactly len bytes; any position the loop does not reach stays
        /// zero.
        /// </summary>
        byte[] GetBytes(byte[] msg, int start, int len)
        {
            byte[] bytes = new byte[len];
            for (int i = 0; i < len && i < msg.Length; i++)
            {
                bytes[i] = msg[start + i];
            }
            return bytes;
        }
        #endregion

        #region LOG FUNCTIONS

        /// <summary>
        /// Get all the entries of a type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static List<ION100Log> GetEntries(List<ION100Log> logs, Type type)
        {
            // Matches the exact runtime type, so entries of derived types are not returned. A null
            // list gives an empty result.
            List<ION100Log> ret = new List<ION100Log>();
            if (logs == null)
            {
                return ret;
            }
            for (int i = 0; i < logs.Count; i++)
            {
                if (logs[i].GetType() == type)
                {
                    ret.Add(logs[i]);
                }
            }
            return ret;
        }

        public List<ION100Log> GetEntries(Type type)
        {
            return GetEntries(Logs, type);
        }

        /// <summary>
        /// Find the next instance of the type in the log, start searching at given index (inclusive)
        /// </summary>
        /// <param name="type"></param>
        /// <param name="from"></param>
        /// <returns></returns>
        internal static ION100Log GetNextEntry(Type type, int from, List<ION100Log> logs)
        {
            // A negative start ends the loop at once, so the result is null. As in GetEntries, the
            // type match is exact.
            for (int i = from; i < logs.Count && i >= 0; i++)
            {
                if (logs[i].GetType() == type)
                {
                    return logs[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Find the next instance of the type in the log, start searching at given index (inclusive)
        /// </summary>
        /// <param name="type"></param>
        /// <param name="from"></param>
        /// <returns></returns>
        internal static ION100Log GetNextEntry(Type type, int fromInclusive, int toExclusive, List<ION100Log> logs)
        {
            // Stops at whichever comes first: the end of the list or toExclusive.
            for (int i = fromInclusive; i < logs.Count && i >= 0 && i < toExclusive; i++)
            {
                if (logs[i].GetType() == type)
                {
                    return logs[i];
                }
            }
            return null;
        }


        /// <summary>
        /// Find the next instance of the type in the log, start searching at given index (inclusive)
        /// </summary>
        /// <param name="type"></param>
        /// <param name="from"></param>
        /// <returns></returns>
        internal static int FindNextEntry(Type type, int from, List<ION100Log> logs)
        {
            // Returns logs.Count when nothing matches, so the result can be used directly as an
            // end index.
            for (int i = from; i < logs.Count && i >= 0; i++)
            {
                if (logs[i].GetType() == type)
                {
                    return i;
                }
            }
            return logs.Count;
        }

        #endregion


        #region Resorting State/Time/Mangling/compare functions
        /// <summary>
        /// Orders by time_tMs ascending; equal times compare as 0.
        /// </summary>
        private static int CompareTime_t(ION100Log x, ION100Log y)
        {
            if (x.time_tMs > y.time_tMs)
                return 1;
            else if (x.time_tMs < y.time_tMs)
                return -1;
            return 0;
        }

        internal void SortOnTimestamp(List<ION100Log> data)
        {
            // List.Sort is not stable, so entries that share a timestamp may change their relative
            // order.
            data.Sort(CompareTime_t);
        }


        internal void FixRelativeSeconds_not_used_dude(List<ION100Log> data_)
        {
        }



        #endregion
    }
}
