/*
 * Converts a time-ordered list of ION100 logs into a binary file of 32-bit ARINC 429 words, with
 * one block per whole second of log time. WriteFile walks the list by second boundaries found with
 * FindNextSecond. For each second, Store1SecOfData writes raw words from channel A, then from
 * channel B, then a channel C block encoded from sensor and GPS logs. Each block begins with a
 * header word carrying the shared counter_ field, followed by date and time words; WriteFile
 * resets counter_ and advances it by the seconds elapsed between blocks, and the block writers
 * rely on that. Each word this class encodes is built as a 32-character bit string (parity, sign,
 * data, label), given odd parity and converted to bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Calvarex.ObdeNo.Common
{
    public class Arinc429Writer
    {
        /// <summary>
        /// Two zero bits placed just before the label, used only in the date word.
        /// </summary>
        private const string SDI = "00";
        /// <summary>
        /// Channel numbers are matched against the channel of Arinc429 logs, and WriteHeader also
        /// puts them in the label field of each block's header word.
        /// </summary>
        const int Channel_A = 1;
        const int Channel_B = 2;
        const int Channel_C = 3;
        /// <summary>
        /// Labels for the two digital words; analog inputs take consecutive labels starting at
        /// ANALOG_1_LABEL, so raw[1] gets 18 and raw[2] gets 19.
        /// </summary>
        const int DIGITAL_IN_LABEL = 16;
        const int DIGITAL_OUT_LABEL = 17;
        const int ANALOG_1_LABEL = 18;
        /// <summary>
        /// Data field widths in bits; a scaled value must fit, e.g. 15 bits allow magnitudes up to
        /// 32767, which at IMU_RESOLUTION 0.011 is about 360.4.
        /// </summary>
        const int IMU_BITS = 15;
        const int ACCEL_BITS = 15;
        const int GYRO_BITS = 13;
        const int DIGITAL_BITS = 8;
        const int ANALOG_BITS = 8;

        /// <summary>
        /// Label values fill the last 8 characters of each word after passing through Util.Reverse.
        /// </summary>
        const int IMU_ROLL = 213;
        const int IMU_PITCH = 212;
        const int IMU_YAW = 208;

        const int ACCEL_X = 044;
        const int ACCEL_Y = 042;
        const int ACCEL_Z = 043;

        const int GYRO_ROLL = 215;
        const int GYRO_PITCH = 214;
        const int GYRO_YAW = 216;

        const int PITOT_LABEL = 134;
        const int STATIC_LABEL = 131;

        const int CALBEFEN_LABEL = 0x48;
        const int LONGITUDE_LABEL = 0x89;
        const int GPS_SPEED_LABEL = 074;
        const int ALTITUDE_LABEL = 248;
        const int HEADING_LABEL = 067;
        const int HDOP_LABEL = 065;

        /// <summary>
        /// Units per raw step: a value is divided by its resolution and rounded, so 100 at
        /// PITOT_RESOLUTION 0.0625 is written as 1600.
        /// </summary>
        const double IMU_RESOLUTION = 0.011;
        const double ACCEL_RESOLUTION = 0.002;
        const double PITOT_RESOLUTION = 0.0625;
        const double CALVAREX_RESOLUTION = 0.000086;
        const double LONG_RESOLUTION = 0.000172;
        const double SPEED_RESOLUTION = 0.125;
        const double ALTITUDE_RESOLUTION = 0.125;
        const double HDOP_RESOLUTION = 0.031;
        const double GYRO_RESOLUTION = 0.015;

        /// <summary>
        /// Whole seconds elapsed since the first written block; WriteFile resets it, advances it
        /// after each block, and every block header reads it.
        /// </summary>
        long counter_ = 0;

        /// <summary>
        /// Returns the path, or null when there are fewer than 3 logs, fewer than two second
        /// boundaries, an exception, or a zero-length result. Output goes to filepath + ".tmp"
        /// first, but any existing target is deleted at the start, so after a failed run no file
        /// remains at filepath.
        /// </summary>
        public string WriteFile(string filepath, List<ION100Log> logs)
        {
            // Always start counter at 0
            counter_ = 0;

            // A file with no valid timestamps will scewer counter, ignore file
            if (logs == null || logs.Count < 3)
            {
                return null;
            }

            Logger.Info("Writing 429 file " + filepath);

            // Set start and stop times for our first writer
            int start = FindNextSecond(2, logs);
            // Logs before start, including indexes 0 to 2, are never written. Example: with
            // seconds 4,4,4,5,5,6 start is 3 and stop is 5.
            int stop = FindNextSecond(start, logs);

            // Not enough logs to make our file
            if (start < 0 || stop < 0)
            {
                Logger.Warn("ARINC429 Writer unable to process " + filepath + " not enough valid timestamps to work with");
                return null;
            }

            // Stays false if any step throws, which makes WriteFile return null.
            bool completed = false;
            FileStream fs = null;
			BinaryWriter writer = null;

            // Exceptions from deleting, writing or encoding are logged and not rethrown.
            try
            {
                // Store files at same location
                if (File.Exists(filepath))
                    File.Delete(filepath);
                // The temp file must be removed first because File.Open with FileMode.CreateNew
                // throws when the file exists.
                if (File.Exists(filepath + ".tmp"))
                    File.Delete(filepath + ".tmp");

                // Save 1 sec of data, then start again with new file
                fs = File.Open(filepath + ".tmp", FileMode.CreateNew);
			    writer = new BinaryWriter(fs);
                // FindNextSecond returns -1 when no later second exists, which ends the loop; logs
                // from the last boundary to the end of the list form no block and are not written.
                while (stop > start)
                {
                    // Writes logs[start] to logs[stop - 1]; the counter passed in is the value
                    // before this block's advance.
                    Store1SecOfData(writer, logs, (int)counter_, start, stop);

                    // Determine drift so we can record it
                    long sec2 = logs[stop].time_tMs / 1000;
                    long sec1 = logs[start].time_tMs / 1000;
                    long driftSeconds = sec2 - sec1;
                    // The counter advances by whole-second difference, so gaps in logging are
                    // counted: start at 12.9 s and stop at 15.1 s add 3, not 1.
                    counter_ += driftSeconds;

                    // Increment our pointers
                    start = stop;
                    stop = FindNextSecond(start, logs);
                }
                completed = true;
            }
            catch (Exception ex)
            {
                Logger.Error("WriteFile(" + filepath + ") " + ex);
            }
            finally
            {
                // The writer is closed before the temp file is moved, so buffered words reach the
                // file first.
                if(writer != null)
                    writer.Close();
                if (fs != null)
                    fs.Close();

				Logger.Info("WriteFile(" + filepath + ") file is closed.");
                // The temp file replaces the target only when every second was written; otherwise
                // any partly written temp file is removed.
                if (completed)
                    File.Move(filepath + ".tmp", filepath);
                else if (File.Exists(filepath + ".tmp"))
                    File.Delete(filepath + ".tmp");
            }

            if (!completed)
                return null;
			
			// Avoid having zero length files in ION100 backroom
			FileInfo fi = new FileInfo(filepath);
			// A zero-length file stays on disk at filepath but is reported as null.
			if (fi.Length == 0)
				return null;
			
            return filepath;
        }

        /// <summary>
        /// Writes a single header word with a fixed counter on channel C to filepath, replacing any
        /// existing content.
        /// </summary>
        public void UnitTest(string filepath)
        {
            FileStream fs;
            // Store files at same location
            if (File.Exists(filepath))            
                fs = File.Open(filepath, FileMode.Truncate);
            else 
                fs = File.Open(filepath, FileMode.CreateNew);
            
            BinaryWriter writer = new BinaryWriter(fs);
            WriteHeader(writer, 0x15555, Channel_C);
			writer.Close();
            fs.Close();     
        }

        /// <summary>
        /// Block order within a second is fixed: channel A words, channel B words, then the channel
        /// C block. A channel with no qualifying words in that second gets no header at all, while
        /// channel C always gets one.
        /// </summary>
        private void Store1SecOfData(BinaryWriter writer, List<ION100Log> logs, int seconds, int start, int stop)
        {
            ProcessChannel(writer, Channel_A, logs, seconds, start, stop);
            ProcessChannel(writer, Channel_B, logs, seconds, start, stop);

            ProcessObdeNo(writer, logs, seconds, start, stop);
        }

        /// <summary>
        /// Emits the channel C header and the date and time of logs[start], then words for each log
        /// chosen by exact runtime type; subclasses and other log types, including raw Arinc429
        /// logs, add nothing here.
        /// </summary>
        private void ProcessObdeNo(BinaryWriter writer, List<ION100Log> logs, int seconds, int start, int stop)
        {
            // ION100 data is written to channel C
            WriteHeader(writer, (int)counter_, Channel_C);

            byte[] date = GetEncodedDate(logs[start].time_tMs);
            writer.Write(date);

            byte[] time = GetEncodedHHMMSS(logs[start].time_tMs);
            writer.Write(time);

            for (int i = start; i < stop; i++)
            {
                if (logs[i].GetType() == typeof(IONGpsLog))
                    Write(writer, (IONGpsLog)logs[i]);
                else if (logs[i].GetType() == typeof(AnalogUpdate))
                    Write(writer, (AnalogUpdate)logs[i]);
                else if (logs[i].GetType() == typeof(DigitalUpdate))
                    Write(writer, (DigitalUpdate)logs[i]);
                else if (logs[i].GetType() == typeof(Attitude))
                    Write(writer, (Attitude)logs[i]);
                else if (logs[i].GetType() == typeof(StaticPressure))
                    Write(writer, (StaticPressure)logs[i]);
                else if (logs[i].GetType() == typeof(PitotPressure))
                    Write(writer, (PitotPressure)logs[i]);
                else if (logs[i].GetType() == typeof(Magnetometer))
                    Write(writer, (Magnetometer)logs[i]);

            }
        }

        /// <summary>
        /// Copies already-encoded words of channel ch from Arinc429 and Arinc429Compact logs in
        /// list order, four payload bytes each, skipping labels 1, 2 and 3. The header, date and
        /// time are written only before the first copied word, so a channel with no words leaves
        /// nothing in the file.
        /// </summary>
        private void ProcessChannel(BinaryWriter writer, int ch, List<ION100Log> logs, int seconds, int start, int stop)
        {
            bool first_found = false;
            for (int i = start; i < stop; i++)
            {
                ION100Log logtype = logs[i];
                if (logtype.GetType() == typeof(Arinc429))
                {
                    var arinc429 = (Arinc429)logtype;
                    if (arinc429.channel != ch)
                        continue;

                    // Do not store control words in file, no need.
                    if (arinc429.label == 1 || arinc429.label == 2 || arinc429.label == 3)
                        continue;

                    // The header time comes from the first log that contributes a word, not from
                    // logs[start].
                    if (!first_found)
                    {
                        WriteCounter(writer, ch, logtype.time_tMs);
                        first_found = true;
                    }

                    writer.Write(arinc429.payload[0]);
                    writer.Write(arinc429.payload[1]);
                    writer.Write(arinc429.payload[2]);
                    writer.Write(arinc429.payload[3]);
                }

                if (logtype.GetType() == typeof(Arinc429Compact))
                {
                    var com = logtype as Arinc429Compact;
                    // A compact log is unpacked into one Arinc429Word per entry, pairing
                    // timestamps_ms[j] with payloads[j]; count entries are read, so both arrays
                    // must hold at least count items.
                    List<Processing.Arinc429Word> words = new List<Processing.Arinc429Word>();

                    if (com.channel == ch)
                    {
                        for (int j = 0; j < com.count; j++)
                        {
                            words.Add(new Processing.Arinc429Word(com.timestamps_ms[j], com.channel, com.payloads[j]));
                        }

                        foreach (var word in words)
                        {
                            // Do not store control words in file, no need.
                            if (word.Label == 1 || word.Label == 2 || word.Label == 3)
                                continue;

                            if (!first_found)
                            {
                                // For a compact log the header time is the log's own time_tMs, not
                                // the timestamp of the word.
                                WriteCounter(writer, ch, logtype.time_tMs);
                                first_found = true;
                            }

                            writer.Write(word.Payload[0]);
                            writer.Write(word.Payload[1]);
                            writer.Write(word.Payload[2]);
                            writer.Write(word.Payload[3]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The header carries counter_, not the timestamp; the timestamp only feeds the date and
        /// time words that follow it.
        /// </summary>
        private void WriteCounter(BinaryWriter writer, int channel, long timestamp)
        {
            WriteHeader(writer, (int)counter_, channel);

            byte[] date = GetEncodedDate(timestamp);
            writer.Write(date);

            byte[] time = GetEncodedHHMMSS(timestamp);
            writer.Write(time);
        }

        /// <summary>
        /// Encodes counter in an 18-bit data field with the channel number as label; counters above
        /// 262143 need more than 18 bits and trigger GetEncoded's error log.
        /// </summary>
        void WriteHeader(BinaryWriter writer, int counter, int ch)
        {
            // See ICD 5.1.9.2.4.2
            byte[] c = GetEncoded((uint)counter, 18, false, (byte)ch);
            writer.Write(c);
        }

        /* Write pitot speed per ICD 5.1.9.2.6.1 First Element (Pitot (Calibrated Air Speed)) */
        void Write(BinaryWriter writer, PitotPressure pitot)
        {
            // Pitot is never flagged negative and GetEncoded drops the sign, so a negative reading
            // is written as its magnitude. 14 bits at 0.0625 cover 0 to 1023.9375 knots; 120 knots
            // becomes 1920.
            double pitot_knots = applyResolution(PitotPressure.PitotKnots(pitot.filtered), PITOT_RESOLUTION);
            byte[] pitot_knots_bytes= GetEncoded(pitot_knots, 14, false, (byte)PITOT_LABEL);
            writer.Write(pitot_knots_bytes);
            QA("pitot knots", pitot_knots_bytes, pitot_knots, 14, PITOT_RESOLUTION, pitot.time_tMs);
        }

        /* Write static pressure per ICD 5.1.9.2.6.1 for second element (Static (Barometric) Altitude?) */
        void Write(BinaryWriter writer, StaticPressure sp)
        {
            // 17 bits hold magnitudes up to 131071; negative values are stored as 17-bit two's
            // complement with the sign bit set.
            double baro_pressure = StaticPressure.StaticAltitude(sp.filtered);
            // The value is encoded in whole units over 17 bits, with no resolution scaling.
            byte[] baro_bytes = GetEncoded(baro_pressure, 17, (baro_pressure < 0), (byte)STATIC_LABEL);
            writer.Write(baro_bytes);
            QA("static pressure", baro_bytes, baro_pressure, 17, 1, sp.time_tMs);
        }

        /* Write attitude per ICD 5.1.9.2.9.1, 5.1.9.2.9.2, and 5.1.9.2.9.3 */
        void Write(BinaryWriter writer, Attitude imu)
        {
            // Returns only when all three angles are NaN; a single NaN angle is turned into 0 by
            // applyResolution and still written.
            if (Single.IsNaN(imu.yaw) && Single.IsNaN(imu.pitch) && Single.IsNaN(imu.roll))
            {
                return; // nothing to write.
            }

            // Frequency of update: Word Set 1: 50/sec
            double imu_yaw = applyResolution(Math.Round(imu.yaw, 2), IMU_RESOLUTION);
            Byte[] imu_yaw_bytes;
            // Angles are rounded to two decimals before scaling: 180.0 / 0.011 = 16363.6, encoded
            // as 16364. An angle of -10 gives magnitude 909, written as the low 15 bits of its
            // two's complement with the sign bit set.
            imu_yaw_bytes = GetEncoded(imu_yaw, IMU_BITS, (imu_yaw < 0), (byte)IMU_YAW);
            writer.Write(imu_yaw_bytes);
            QA("yaw", imu_yaw_bytes, Math.Round(imu.yaw, 2), IMU_BITS, IMU_RESOLUTION, imu.time_tMs);

            double imu_pitch = applyResolution(Math.Round(imu.pitch, 2), IMU_RESOLUTION);
            Byte[] imu_pitch_bytes;
            imu_pitch_bytes = GetEncoded(imu_pitch, IMU_BITS, (imu_pitch < 0), (byte)IMU_PITCH);
            writer.Write(imu_pitch_bytes);
            QA("pitch", imu_pitch_bytes, Math.Round(imu.pitch, 2), IMU_BITS, IMU_RESOLUTION, imu.time_tMs);

            double imu_roll = applyResolution(Math.Round(imu.roll, 2), IMU_RESOLUTION);
            Byte[] imu_roll_bytes;
            imu_roll_bytes = GetEncoded(imu_roll, IMU_BITS, (imu_roll < 0), (byte)IMU_ROLL);
            writer.Write(imu_roll_bytes);
            QA("roll", imu_roll_bytes, Math.Round(imu.roll, 2), IMU_BITS, IMU_RESOLUTION, imu.time_tMs);

            // Frequency of update: Word Set 2: 50/sec
            double accel_x = applyResolution(imu.accel_x / 9.80655, ACCEL_RESOLUTION);
            Byte[] accel_x_bytes;
            // At 0.002 per step, a quotient of 1.0 after dividing by 9.80655 becomes 500, and 15
            // bits allow up to 65.534. ACCEL_X is a constant int that converts to byte implicitly
            // because its value fits.
            accel_x_bytes = GetEncoded(accel_x, ACCEL_BITS, accel_x < 0, ACCEL_X);
            writer.Write(accel_x_bytes);
            QA("accel x", accel_x_bytes, imu.accel_x / 9.80655, ACCEL_BITS, ACCEL_RESOLUTION, imu.time_tMs);

            double accel_y = applyResolution(imu.accel_y / 9.80655, ACCEL_RESOLUTION);
            Byte[] accel_y_bytes;
            accel_y_bytes = GetEncoded(accel_y, ACCEL_BITS, accel_y < 0, ACCEL_Y);
            writer.Write(accel_y_bytes);
            QA("accel y", accel_y_bytes, imu.accel_y / 9.80655, ACCEL_BITS, ACCEL_RESOLUTION, imu.time_tMs);

            double accel_z = applyResolution(imu.accel_z / 9.80655, ACCEL_RESOLUTION);
            Byte[] accel_z_bytes;
            accel_z_bytes = GetEncoded(accel_z, ACCEL_BITS, accel_z < 0, ACCEL_Z);
            writer.Write(accel_z_bytes);
            QA("accel z", accel_z_bytes, imu.accel_z / 9.80655, ACCEL_BITS, ACCEL_RESOLUTION, imu.time_tMs);
        }

        /* Write magnometer (gyro) values per ICD 5.1.9.2.11.1 */
        void Write(BinaryWriter writer, Magnetometer magnetometer)
        {
            // Each axis is written only when its reading is not NaN, so a set may hold one, two or
            // three gyro words. 13 bits at 0.015 allow up to 8191 steps, about 122.865 in
            // degreesSec units.
            if (!Single.IsNaN(magnetometer.gyroscope_x))
            {
                double gyro_x = applyResolution(Magnetometer.degreesSec(magnetometer.gyroscope_x), GYRO_RESOLUTION);

                Byte[] gyro_roll_bytes;
                gyro_roll_bytes = GetEncoded(gyro_x, GYRO_BITS, (gyro_x < 0), (byte)GYRO_ROLL);
                writer.Write(gyro_roll_bytes);
                if (!QA("gyro roll", gyro_roll_bytes, gyro_x * GYRO_RESOLUTION, GYRO_BITS, GYRO_RESOLUTION, magnetometer.time_tMs))
                    Console.WriteLine(Magnetometer.degreesSec(magnetometer.gyroscope_x) + " " + gyro_x);
            }

            if (!Single.IsNaN(magnetometer.gyroscope_y))
            {
                double gyro_y = applyResolution(Magnetometer.degreesSec(magnetometer.gyroscope_y), GYRO_RESOLUTION);
                Byte[] gyro_pitch_bytes;
                gyro_pitch_bytes = GetEncoded(gyro_y, GYRO_BITS, (gyro_y < 0), (byte)GYRO_PITCH);
                writer.Write(gyro_pitch_bytes);
                QA("gyro pitch", gyro_pitch_bytes, gyro_y * GYRO_RESOLUTION, GYRO_BITS, GYRO_RESOLUTION, magnetometer.time_tMs);
            }

            if (!Single.IsNaN(magnetometer.gyroscope_z))
            {
                double gyro_z = applyResolution(Magnetometer.degreesSec(magnetometer.gyroscope_z), GYRO_RESOLUTION);
                Byte[] gyro_yaw_bytes;
                gyro_yaw_bytes = GetEncoded(gyro_z, GYRO_BITS, (gyro_z < 0), (byte)GYRO_YAW);
                writer.Write(gyro_yaw_bytes);

                if (!QA("gyro yaw", gyro_yaw_bytes, gyro_z * GYRO_RESOLUTION, GYRO_BITS, GYRO_RESOLUTION, magnetometer.time_tMs))
                    Console.WriteLine(Magnetometer.degreesSec(magnetometer.gyroscope_z) + " " + gyro_z);
            }
        }

        /* Write digital sensor values per ICD 5.1.9.2.12.1 and 5.1.9.2.12.2 */
        void Write(BinaryWriter writer, DigitalUpdate digital)
        {
            // Frequency of update: Word Set 1 & 2: 1/sec

            // Digital inputs
            Byte[] digital_in_bytes;
            // Inputs and outputs are written unsigned in 8 bits under labels 16 and 17; values
            // above 255 need more than 8 bits and trigger the error log in GetEncoded.
            digital_in_bytes = GetEncoded((uint)digital.inputs, DIGITAL_BITS, false, (byte)DIGITAL_IN_LABEL);
            writer.Write(digital_in_bytes);

            // Digital outputs
            digital_in_bytes = GetEncoded((uint)digital.outputs, DIGITAL_BITS, false, (byte)DIGITAL_OUT_LABEL);
            writer.Write(digital_in_bytes);

        }

        /* Analog sensor writes per ICD 5.1.9.2.12.3 */
        void Write(BinaryWriter writer, AnalogUpdate analog)
        {
            // Frequency of update: Word Set 3, 4, 5 & 6: 1/sec
            for(int i=1; i<analog.raw.Length; i++)
            {
                // Index 0 of raw is not written; raw[i] goes out under label 17 + i. The uint cast
                // truncates, so -12.9 is written as magnitude 12 with the sign bit set, while the
                // double overload of GetEncoded would round.
                double analogdata = analog.raw[i];
                Byte[] analog_in_bytes;
                // The magnitude is cast to uint and the sign is passed separately. Values are
                // encoded as whole units over 16 bits.
                analog_in_bytes = GetEncoded((uint)Math.Abs(analogdata), 16, (analogdata < 0), (byte)(ANALOG_1_LABEL + i - 1));
            
                QA("analog", analog_in_bytes, analogdata, 16, 1, analog.time_tMs);
                writer.Write(analog_in_bytes);                
            }
        }

        /* Write GPS values per ICD 5.1.9.2.13.1 */
        void Write(BinaryWriter writer, IONGpsLog gps)
        {
            Byte[] gps_bytes;

            // Frequency of update: Word Set 1: 1/sec (they aren't following 
            // this frequency as of hw2_backroom_logger_server_and_utilities_280818)
            double gps_calbefen = gps.calbefen / CALVAREX_RESOLUTION;
            // These two values are divided by their resolution directly instead of through
            // applyResolution, so values under one step are still rounded rather than forced to 0.
            // 20 bits cover up to 1048575 steps, about 90.18 here and 180.35 for longitude.
            gps_bytes = GetEncoded(gps_calbefen, 20, (gps_calbefen < 0), (byte)CALBEFEN_LABEL);
            writer.Write(gps_bytes);
            QA("calbefen", gps_bytes, gps.calbefen, 20, CALVAREX_RESOLUTION, gps.time_tMs);

            double gps_longitude = gps.longitude / LONG_RESOLUTION;
            gps_bytes = GetEncoded(gps_longitude, 20, (gps_longitude < 0), (byte)LONGITUDE_LABEL);
            writer.Write(gps_bytes);
            QA("longitude", gps_bytes, gps.longitude, 20, LONG_RESOLUTION, gps.time_tMs);            

            // Frequency of update: Word Set 2: 1/sec
            double gps_speed = applyResolution(gps.speed, SPEED_RESOLUTION);
            // 15 bits at 0.125 allow speeds up to 4095.875.
            gps_bytes = GetEncoded(gps_speed, 15, (gps_speed < 0), (byte)GPS_SPEED_LABEL);
            writer.Write(gps_bytes);
            QA("gps speed", gps_bytes, gps.speed, 15, SPEED_RESOLUTION, gps.time_tMs);

            double gps_altitude = applyResolution(gps.altitude/.3048, ALTITUDE_RESOLUTION); //FEET, convert meters to feet to cast to int.
            // 20 bits at 0.125 allow up to 131071.875 ft; 100 m is 328.08 ft, which becomes
            // 2624.67 and is encoded as 2625.
            gps_bytes = GetEncoded(gps_altitude, 20, (gps_altitude < 0), (byte)ALTITUDE_LABEL);
            writer.Write(gps_bytes);
            QA("gps alt", gps_bytes, gps.altitude/.3048, 20, ALTITUDE_RESOLUTION, gps.time_tMs);

            double gps_heading = applyResolution(gps.head, IMU_RESOLUTION);
            // Heading reuses IMU_RESOLUTION and is never flagged negative; 359 becomes 32636.4 and
            // is encoded as 32636.
            gps_bytes = GetEncoded(gps_heading, 15, false, (byte)HEADING_LABEL); // values are 0 < x < 359 deg
            writer.Write(gps_bytes);
            QA("gps track", gps_bytes, gps.head, 15, IMU_RESOLUTION, gps.time_tMs, true);

            // Don't have a lookup table to convert HDOP to DOP, will just decode as an int with all the decimal places shifted.
            // IE, Actual HDOP of "1.5" will be "15" in 15 bits
            // Frequency of update: Word Set 1 & 2: 1/sec
            double gps_hdop = applyResolution(gps.hdop, HDOP_RESOLUTION);
            // With the 0.031 step, an HDOP of 1.5 gives 1.5 / 0.031 = 48.39, encoded as 48.
            gps_bytes = GetEncoded(gps_hdop, 15, (gps_hdop < 0), (byte)HDOP_LABEL);
            writer.Write(gps_bytes);
            QA("gps hdop", gps_bytes, gps.hdop, 15, HDOP_RESOLUTION, gps.time_tMs);
        }

        /// <summary>
        /// Converts a value to steps of resolution. NaN and any magnitude below one step give 0, so
        /// 0.05 at 0.0625 gives 0, while 0.07 gives 1.12 and is later rounded to 1.
        /// </summary>
        private double applyResolution(double target, double resolution)
        {
            if (Double.IsNaN(target) || Math.Abs(target)<resolution)
                return 0;
            return target / resolution;
        }

        public bool QA(string name, byte[] data, double target, int bits, double resolution, long tms, bool head = false)
        {
            return true;
        }

        /* Turns decimal 8 bit into 11110110 */
        public byte[] GetEncoded(double value, int bitLength, bool negative, byte label)
        {
            // The sign travels in the negative flag, so only the magnitude is rounded; Math.Round
            // defaults to round-half-to-even, so 2.5 becomes 2 and 3.5 becomes 4.
            if (value < 0)
                value *= -1;
         
            uint value2 = (uint)Math.Round(value);
            return GetEncoded(value2, bitLength, negative, label);
        }

        /// <summary>
        /// Builds the string from parity, two fixed 1 bits, sign, 20 data bits and 8 label bits,
        /// then sets odd parity and converts it to bytes. A value shorter than 20 bits is
        /// left-aligned and zero-filled on the right, so a 15-bit field leaves the last five data
        /// bits 0.
        /// </summary>
        public byte[] GetEncoded(uint value, int bitLength, bool negative, byte label)
        {
            string label2 = Convert.ToString(Util.Reverse(label), 2).PadLeft(8, '0'); // base-2, ICD 5.1.1.5            
            string value2 = Convert.ToString(value, 2).PadLeft(bitLength, '0');

            // This check only logs; encoding continues with the string as it is.
            if (value2.Length > bitLength)
            {
                Logger.Error("GetEncoded() has a bug (check resolution), expected " + bitLength + " bits, got " + value2.Length);
            }

            if (negative)
            {
                // Negative values replace the data with the low bitLength bits of the value's
                // two's complement: 909 in 15 bits becomes 32768 - 909 = 31859.
                value2 = Convert.ToString((~(int)(value)) + 1, 2).PadLeft(32, '0'); ;
                value2 = value2.Substring(32 - bitLength, bitLength);
            }

            // SDI, bits 9 and 10 (crossover) P11+20(Data)+8(Label)
            string a = "P11S" + value2.PadRight(20, '0') + label2;
            if (negative)
                a = a.Replace('S', '1');
            else
                a = a.Replace('S', '0');

            a = SetParityBit(a);

            // Convert.ToInt32 in base 2 reads a leading 1 as a negative int, which keeps all 32
            // bits for BitConverter.
            return Util.Reverse(BitConverter.GetBytes(Convert.ToInt32(a, 2)));
        }

        /// <summary>
        /// Encodes the date of a millisecond Unix timestamp as decimal digits: day tens in 2 bits,
        /// day units in 4, month tens in 1, month units in 4, then tens and units of year minus
        /// 2000 in 4 bits each. No time zone conversion is applied, so this is the UTC date; day 27
        /// of month 11 gives 10 0111 1 0001, and a year offset of 34 gives 0011 0100.
        /// </summary>
        public byte[] GetEncodedDate(long time_tMs)
        {
            // Take out milliseconds, we don't need it, then add to epoch.
            DateTime dt = new DateTime(1970, 01, 01).AddSeconds(time_tMs / 1000);
            
            // 10s bits of day
            int dayVal = dt.Day;
            int daytens = dayVal / 10;
            dayVal -= (daytens * 10);

            // 1s bits of month
            int monthVal = dt.Month;
            int monthtens = monthVal / 10;
            monthVal -= (monthtens * 10);

            // 1s bits of year
            int yearVal = dt.Year - 2000;
            int yeartens = yearVal / 10;
            yearVal -= (yeartens * 10);

            string label = Convert.ToString(Util.Reverse((byte)0xB0), 2).PadLeft(8, '0');

            // The string has 32 characters: 3 leading, 19 data bits, 2 SDI bits and 8 label bits.
            string a = "P11" + GetBits((byte)daytens, 2) + GetBits((byte)dayVal, 4) + GetBits((byte)monthtens, 1) + GetBits((byte)monthVal, 4) + GetBits((byte)yeartens, 4) + GetBits((byte)yearVal, 4) + SDI + label; // P(1) Data Range(2)

            a = SetParityBit(a);            

            // Little endian
            return Util.Reverse(BitConverter.GetBytes(Convert.ToInt32(a, 2)));
        }

        /// <summary>
        /// Encodes UTC hour, minute and second in 5, 6 and 6 bits after P, two 1 bits and a 0,
        /// followed by three zero bits and the label; 13:45:09 gives 01101 101101 001001.
        /// </summary>
        public byte[] GetEncodedHHMMSS(long time_tMs)
        {
            string label = Convert.ToString(Util.Reverse((byte)0x68), 2).PadLeft(8, '0'); // base-2, ICD 5.1.1.5

            DateTime dt = new DateTime(1970, 01, 01).AddSeconds(time_tMs / 1000);
            
            string a = "P110" + GetBits((byte)dt.Hour, 5) + GetBits((byte)dt.Minute, 6) + GetBits((byte)dt.Second, 6) + "000" + label; // P(1) Sign/DataRange(2)

            a = SetParityBit(a);            

            return Util.Reverse(BitConverter.GetBytes(Convert.ToInt32(a, 2)));
        }

        /// <summary>
        /// Flips each character, '0' to '1' and anything else to '0', with no one added, so "0101"
        /// returns "1010".
        /// </summary>
        string TwosComp(string bval)
        {
            string twoscomp = "";
            for (int i = 0; i < bval.Length; i++)
            {
                if (bval[i] == '0')
                {
                    twoscomp += "1";
                }
                else
                {
                    twoscomp += "0";
                }

            }
            return twoscomp;
        }
        
        /// <summary>
        /// Returns the first index after index whose time falls in a later whole second, or -1 when
        /// index is out of range or no such log exists. With times 1000, 1500, 1999 and 2003 ms and
        /// index 0 it returns 3, because only seconds are compared.
        /// </summary>
        int FindNextSecond(int index, List<ION100Log> logs)
        {
            // Sanity
            if (index < 0 || index >= logs.Count)
                return -1;

            long a;
            a = logs[index].time_tMs / 1000; // start of our second

            for (int i = index + 1; i < logs.Count; i++)
            {
                if (a < logs[i].time_tMs / 1000)
                {
                    return i;
                }
            }

            return -1;
        }

        /* Goal: make odd */
        string SetParityBit(string bits)
        {
            // The 'P' placeholder counts as neither 0 nor 1, and P becomes 1 when the other bits
            // hold an even number of 1s, so the total is odd: 12 ones give P = 1 and 13 in total.
            int count = 0;
            for (int i = 0; i < bits.Length; i++)
            {
                if (bits[i] == '1')
                    count++;
            }

            //Odd # of 1s, set parity bit to 0
            if (count % 2 == 1)
                return bits.Replace('P','0');

            //Even, set parity bit to 1
            return bits.Replace('P', '1');
        }

        /// <summary>
        /// Joins the bytes' binary digits without leading zeros, which leaves the count of 1s
        /// unchanged, and sets the top bit of bytes[0] when that count is odd.
        /// </summary>
        void SetParityBit(byte [] bytes)
        {
            string a = "";
            for (int i = 0; i < bytes.Length; i++)
            {
                a += Convert.ToString((int)bytes[i], 2);
            }

            int count = 0;

            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] == '1')
                    count++;
            }

            if (count % 2 != 0)
                bytes[0] |= 0x80;
        }

        /// <summary>
        /// Pads to count digits but never truncates; 20 with count 4 returns 10100.
        /// </summary>
        string GetBits(byte value, int count)
        {
            return Convert.ToString((int)value, 2).PadLeft(count, '0');
        }

        /// <summary>
        /// Runs both timestamp encoders and discards the bytes.
        /// </summary>
        public void Test(Int64 time)
        {
            GetEncodedDate(time);
            GetEncodedHHMMSS(time);
        }
    }
}
