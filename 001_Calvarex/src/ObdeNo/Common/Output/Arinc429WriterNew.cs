/*
 * Converts a flight log into a binary stream of 32-bit ARINC 429 words, one whole second at a
 * time. Write splits the records into second-sized slices using FindNextSecond and passes each
 * slice to Store1SecOfData. That method writes the copied words for channels 1 and 2, then a
 * channel 3 block built from sensor records. Every block opens with a header word carrying
 * mCounter, followed by date and time words, so mCounter must be advanced between slices. Words
 * are built as binary digit strings by GetEncoded and the date and time encoders, given a parity
 * bit by SetParityBit, and written as four bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Calvarex.ObdeNo.Common.Processing;

namespace Calvarex.ObdeNo.Common.Output
{
    public class Arinc429WriterNew : StreamingWriter
    {
        /// <summary>
        /// Two literal zero bits placed between the year digits and the label in the date word.
        /// </summary>
        private const string SDI = "00";
        /// <summary>
        /// Seconds elapsed since the first written slice, used as the 18-bit value of every block
        /// header; it only grows and is not reset between Write calls.
        /// </summary>
        private long mCounter = 0;

        private const int Channel_A = 1;
        private const int Channel_B = 2;
        private const int Channel_C = 3;

        private const int DIGITAL_IN_LABEL = 16;
        private const int DIGITAL_OUT_LABEL = 17;
        private const int ANALOG_1_LABEL = 18;

        /// <summary>
        /// Widths, in bits, of the magnitude field for each kind of value passed to GetEncoded.
        /// </summary>
        private const int IMU_BITS = 15;
        private const int ACCEL_BITS = 15;
        private const int GYRO_BITS = 13;

        private const int DIGITAL_BITS = 8;
        private const int ANALOG_BITS = 8;

        private const int IMU_ROLL = 213;
        private const int IMU_PITCH = 212;
        private const int IMU_YAW = 208;

        private const int ACCEL_X = 44;
        private const int ACCEL_Y = 42;
        private const int ACCEL_Z = 43;

        private const int GYRO_ROLL = 215;
        private const int GYRO_PITCH = 214;
        private const int GYRO_YAW = 216;

        private const int PITOT_LABEL = 134;
        private const int STATIC_LABEL = 131;
        /// <summary>
        /// Leading zeros do not make C# integer literals octal, so 072, 074, 067 and 065 are the
        /// decimal values 72, 74, 67 and 65.
        /// </summary>
        private const int CALBEFEN_LABEL = 072;
        private const int LONGITUDE_LABEL = 137;
        private const int GPS_SPEED_LABEL = 074;
        private const int ALTITUDE_LABEL = 248;
        private const int HEADING_LABEL = 067;
        private const int HDOP_LABEL = 065;

        /// <summary>
        /// Units per encoded step: applyResolution divides a reading by these, so a 10-degree yaw
        /// at 0.011 becomes 909.09, which GetEncoded rounds to 909.
        /// </summary>
        private const double IMU_RESOLUTION = 0.011;
        private const double ACCEL_RESOLUTION = 0.002;
        private const double PITOT_RESOLUTION = 0.0625;
        private const double CALVAREX_RESOLUTION = 0.000086;
        private const double LONG_RESOLUTION = 0.000172;
        private const double SPEED_RESOLUTION = 0.125;
        private const double ALTITUDE_RESOLUTION = 0.125;
        private const double HDOP_RESOLUTION = 0.031;
        private const double GYRO_RESOLUTION = 0.015;

        public override string PreferredExtension { get { return "ar429"; } }

        public override void Write(FlightData2 data)
        {
            // Fewer than three records returns without writing anything; the slicing below starts
            // its search at index 2.
            if (data.Logs == null || data.Logs.Count < 3)
            {
                return;
            }
            Logger.Info("Writing 429 file.");

            // startIndex is the first record after index 2 that begins a new second, and
            // nextSecond is the first record of the second after that; without such a pair nothing
            // is written.
            int startIndex = FindNextSecond(2, data.Logs);
            int nextSecond = FindNextSecond(startIndex, data.Logs);
            if (startIndex < 0 || nextSecond < 0)
            {
                Logger.Warn("ARINC429 Writer unable to process; not enough valid timestamps to work with");
                return;
            }

            // Each pass writes the records from startIndex up to but not including nextSecond. The
            // loop stops when FindNextSecond returns -1, so records from the last second boundary
            // to the end of the list are not written.
            while (nextSecond > startIndex)
            {
                Store1SecOfData(BinaryWriter, data.Logs, (int)mCounter, startIndex, nextSecond);
                // Whole seconds: with starts at 5400 ms and 8100 ms it gives 8 - 5 = 3.
                long secondsCovered = data.Logs[nextSecond].time_tMs / 1000 - data.Logs[startIndex].time_tMs / 1000;
                // Adding the whole-second gap rather than 1 keeps the header counter tied to
                // elapsed time when seconds without data are skipped.
                mCounter += secondsCovered;
                startIndex = nextSecond;
                nextSecond = FindNextSecond(startIndex, data.Logs);
            }
        }

        /// <summary>
        /// Blocks are written in a fixed order for each slice: channel 1, then channel 2, then
        /// channel 3.
        /// </summary>
        private void Store1SecOfData(BinaryWriter writer, List<ION100Log> logs, int seconds, int start, int stop)
        { 
            ProcessChannel(writer, Channel_A, logs, seconds, start, stop);
            ProcessChannel(writer, Channel_B, logs, seconds, start, stop);
            ProcessObdeNo(writer, logs, seconds, start, stop);
        }

        /// <summary>
        /// The channel 3 block always gets its header, date and time words, even when no sensor
        /// record falls in the slice; date and time come from the slice's first record.
        /// </summary>
        private void ProcessObdeNo(BinaryWriter writer, List<ION100Log> logs, int seconds, int start, int stop)
        {
            WriteHeader(writer, (int)mCounter, Channel_C);
            byte[] buff;
            buff = GetEncodedDate(logs[start].time_tMs);
            writer.Write(buff);

            buff = GetEncodedHHMMSS(logs[start].time_tMs);
            writer.Write(buff);

            // Records are matched by exact runtime type, so subclasses of these types and any
            // other record kinds add nothing to the block.
            for (int i = start; i < stop; i++)
            {
                if (logs[i].GetType() == typeof(IONGpsLog))
                {
                    Write(writer, (IONGpsLog)logs[i]);
                }
                else if (logs[i].GetType() == typeof(AnalogUpdate))
                {
                    Write(writer, (AnalogUpdate)logs[i]);
                }
                else if (logs[i].GetType() == typeof(DigitalUpdate))
                {
                    Write(writer, (DigitalUpdate)logs[i]);
                }
                else if (logs[i].GetType() == typeof(Attitude))
                {
                    Write(writer, (Attitude)logs[i]);
                }
                else if (logs[i].GetType() == typeof(StaticPressure))
                {
                    Write(writer, (StaticPressure)logs[i]);
                }
                else if (logs[i].GetType() == typeof(PitotPressure))
                {
                    Write(writer, (PitotPressure)logs[i]);
                }
                else if (logs[i].GetType() == typeof(Magnetometer))
                {
                    Write(writer, (Magnetometer)logs[i]);
                }
            }
        }

        /// <summary>
        /// Copies stored ARINC 429 words for one channel. The header, date and time words are
        /// written once, just before the first word that passes the filters, so a channel with no
        /// matching words in the slice produces no bytes at all.
        /// </summary>
        private void ProcessChannel(BinaryWriter writer, int ch, List<ION100Log> logs, int seconds, int start, int stop)
        {
            bool firstMessage = true;

            for (int i = start; i < stop; i++)
            {
                ION100Log item = logs[i];
                
                if (item.GetType() == typeof(Arinc429))
                {
                    Arinc429 arinc = (Arinc429)item;
                    if (arinc.channel != ch)
                    {
                        continue;
                    }

                    // Words whose label value equals 1, 2 or 3 are not copied.
                    if (arinc.label == Channel_A || arinc.label == Channel_B || arinc.label == Channel_C)
                    {
                        continue;
                    }

                    if (firstMessage)
                    {
                        WriteCounter(writer, ch, item.time_tMs);
                        firstMessage = false;
                    }

                    // The four payload bytes are written in their stored order, with no
                    // re-encoding or parity change.
                    writer.Write(arinc.payload[0]);
                    writer.Write(arinc.payload[1]);
                    writer.Write(arinc.payload[2]);
                    writer.Write(arinc.payload[3]);
                }

                if (item.GetType() == typeof(Arinc429Compact))
                {
                    Arinc429Compact compact = item as Arinc429Compact;
                    List<Arinc429Word> wordsDump = new List<Arinc429Word>();

                    if (compact.channel == ch)
                    {
                        // A compact record packs count words, and each is expanded into an
                        // Arinc429Word so its label can be checked. The header timestamp still
                        // comes from the compact record, not from the word's own timestamp.
                        for (int j = 0; j < compact.count; j++)
                        {
                            wordsDump.Add(new Arinc429Word(compact.timestamps_ms[j], compact.channel, compact.payloads[j]));
                        }
                        foreach (Arinc429Word word in wordsDump)
                        {
                            if (word.Label == Channel_A || word.Label == Channel_B || word.Label == Channel_C)
                            {
                                continue;
                            }

                            if (firstMessage)
                            {
                                WriteCounter(writer, ch, item.time_tMs);
                                firstMessage = false;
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
        /// Writes the three words that open a channel block: header, date and time.
        /// </summary>
        private void WriteCounter(BinaryWriter writer, int channel, long timestamp)
        {
            WriteHeader(writer, (int)mCounter, channel);
            byte[] buff;
            buff = GetEncodedDate(timestamp);
            writer.Write(buff);

            buff = GetEncodedHHMMSS(timestamp);
            writer.Write(buff);
        }

        private void WriteHeader(BinaryWriter writer, int counter, int ch)
        {
            // The counter goes into an 18-bit unsigned field, and the channel number is used as
            // the label, which is how the blocks for channels 1 to 3 are told apart.
            byte[] t = GetEncoded(Convert.ToUInt32(counter), 18, false, Convert.ToByte(ch));
            writer.Write(t);
        }
        #region converters
        private void Write(BinaryWriter writer, PitotPressure pitot)
        {
            // Pitot speed uses an unsigned 14-bit field; GetEncoded drops any sign, so a negative
            // speed keeps only its magnitude.
            double speed = applyResolution(PitotPressure.PitotKnots(pitot.filtered), PITOT_RESOLUTION);
            byte[] buff = GetEncoded(speed, 14, false, Convert.ToByte(PITOT_LABEL));
            writer.Write(buff);
        }

        private void Write(BinaryWriter writer, StaticPressure sp)
        {
            double feet = StaticPressure.StaticAltitude(sp.filtered);
            // Static altitude is encoded in whole feet with no resolution scaling, using a 17-bit
            // field.
            byte[] buff = GetEncoded(feet, 17, (feet < 0 ? true : false), Convert.ToByte(STATIC_LABEL));
            writer.Write(buff);
        }

        private void Write(BinaryWriter writer, Attitude imu)
        {
            //Write out 0 for the NaN values; but don't write out anything if all of them are NaN
            if (float.IsNaN(imu.yaw) && float.IsNaN(imu.pitch) && float.IsNaN(imu.roll))
            {
                return;
            }

            // Angles are rounded to two decimals before scaling by IMU_RESOLUTION, and the sign
            // bit is set only when the scaled value is below zero.
            double scaled = applyResolution(Math.Round(imu.yaw, 2), IMU_RESOLUTION);
            byte[] buff = GetEncoded(scaled, IMU_BITS, (scaled < 0 ? true : false), Convert.ToByte(IMU_YAW));
            writer.Write(buff);

            scaled = applyResolution(Math.Round(imu.pitch, 2), IMU_RESOLUTION);
            buff = GetEncoded(scaled, IMU_BITS, (scaled < 0 ? true : false), Convert.ToByte(IMU_PITCH));
            writer.Write(buff);

            scaled = applyResolution(Math.Round(imu.roll, 2), IMU_RESOLUTION);
            buff = GetEncoded(scaled, IMU_BITS, (scaled < 0 ? true : false), Convert.ToByte(IMU_ROLL));
            writer.Write(buff);

            // Acceleration is divided by 9.80655 before scaling, so 19.6131 becomes 2.0 and then
            // 1000 steps of 0.002.
            scaled = applyResolution(imu.accel_x / 9.80655, ACCEL_RESOLUTION);
            buff = GetEncoded(scaled, ACCEL_BITS, (scaled < 0 ? true : false), Convert.ToByte(ACCEL_X));
            writer.Write(buff);

            scaled = applyResolution(imu.accel_y / 9.80655, ACCEL_RESOLUTION);
            buff = GetEncoded(scaled, ACCEL_BITS, (scaled < 0 ? true : false), Convert.ToByte(ACCEL_Y));
            writer.Write(buff);

            scaled = applyResolution(imu.accel_z / 9.80655, ACCEL_RESOLUTION);
            buff = GetEncoded(scaled, ACCEL_BITS, (scaled < 0 ? true : false), Convert.ToByte(ACCEL_Z));
            writer.Write(buff);
        }


        /// <summary>
        /// Each axis is written only when its rate is not NaN, so a record can produce anywhere
        /// from zero to three rate words.
        /// </summary>
        private void Write(BinaryWriter writer, Magnetometer magnetometer)
        {
            //Write out 0 for the NaN values
            if (!float.IsNaN(magnetometer.gyroscope_x))
            {
                double scaled = applyResolution(Magnetometer.degreesSec(magnetometer.gyroscope_x), GYRO_RESOLUTION);
                byte[] buff = GetEncoded(scaled, GYRO_BITS, (scaled < 0 ? true : false), Convert.ToByte(GYRO_ROLL));
                writer.Write(buff);
            }
            if (!float.IsNaN(magnetometer.gyroscope_y))
            {
                double scaled = applyResolution(Magnetometer.degreesSec(magnetometer.gyroscope_y), GYRO_RESOLUTION);
                byte[] buff = GetEncoded(scaled, GYRO_BITS, (scaled < 0 ? true : false), Convert.ToByte(GYRO_PITCH));
                writer.Write(buff);
            }
            if (!float.IsNaN(magnetometer.gyroscope_z))
            {
                double scaled = applyResolution(Magnetometer.degreesSec(magnetometer.gyroscope_z), GYRO_RESOLUTION);
                byte[] buff = GetEncoded(scaled, GYRO_BITS, (scaled < 0 ? true : false), Convert.ToByte(GYRO_YAW));
                writer.Write(buff);
            }
        }

        private void Write(BinaryWriter writer, DigitalUpdate digital)
        {
            // Input and output states each fill an 8-bit unsigned field, under labels 16 and 17.
            byte[] buff = GetEncoded((uint)digital.inputs, DIGITAL_BITS, false, Convert.ToByte(DIGITAL_IN_LABEL));
            writer.Write(buff);
            buff = GetEncoded((uint)digital.outputs, DIGITAL_BITS, false, Convert.ToByte(DIGITAL_OUT_LABEL));
            writer.Write(buff);
        }

        private void Write(BinaryWriter writer, AnalogUpdate analog)
        {
            // Element i is written with label 18 + i - 1, so raw[1] uses 18, raw[2] uses 19, and
            // so on.
            for (int i = 1; i < analog.raw.Length; i++) //Skipping main bus voltage per spec
            {
                ushort rawValue = analog.raw[i];
                // The value is written unscaled in a 16-bit field.
                byte[] buff = GetEncoded((uint)rawValue, 16, (rawValue < 0 ? true : false), Convert.ToByte(ANALOG_1_LABEL + i - 1));
                writer.Write(buff);
            }
        }

        private void Write(BinaryWriter writer, IONGpsLog gps)
        {
            byte[] buff; double coord;
            // Calbefen and longitude are divided directly, not through applyResolution, so a NaN
            // would not become 0 here.
            coord = gps.calbefen / CALVAREX_RESOLUTION;
            // Both coordinates use 20-bit fields, with the sign bit taken from the quotient.
            buff = GetEncoded(coord, 20, (coord < 0 ? true : false), Convert.ToByte(CALBEFEN_LABEL));
            writer.Write(buff);

            coord = gps.longitude / LONG_RESOLUTION;
            buff = GetEncoded(coord, 20, (coord < 0 ? true : false), Convert.ToByte(LONGITUDE_LABEL));
            writer.Write(buff);

            coord = applyResolution(gps.speed, SPEED_RESOLUTION);
            buff = GetEncoded(coord, 15, (coord < 0 ? true : false), Convert.ToByte(GPS_SPEED_LABEL));
            writer.Write(buff);

            // Altitude is converted from meters to feet before scaling: 100 m is 328.08 ft, which
            // is 2624.7 steps of 0.125, written as 2625.
            coord = applyResolution(gps.altitude / 0.3048, ALTITUDE_RESOLUTION);
            buff = GetEncoded(coord, 20, (coord < 0 ? true : false), Convert.ToByte(ALTITUDE_LABEL));
            writer.Write(buff);

            // Heading reuses IMU_RESOLUTION and always has the sign bit cleared.
            coord = applyResolution(gps.head, IMU_RESOLUTION);
            buff = GetEncoded(coord, 15, false, Convert.ToByte(HEADING_LABEL));
            writer.Write(buff);

            coord = applyResolution(gps.hdop, HDOP_RESOLUTION);
            buff = GetEncoded(coord, 15, (coord < 0 ? true : false), Convert.ToByte(HDOP_LABEL));
            writer.Write(buff);
        }

        private double applyResolution(double target, double resolution)
        {
            // NaN and magnitudes below one step return 0; otherwise the quotient keeps its sign
            // for the caller's negative test.
            if (double.IsNaN(target) || Math.Abs(target) < resolution)
            {
                return 0;
            }
            return target / resolution;
        }

        /// <summary>
        /// Takes the absolute value and rounds it; Math.Round defaults to round-half-to-even, so
        /// 2.5 becomes 2. The sign is carried only by the negative flag.
        /// </summary>
        public byte[] GetEncoded(double value, int bitLength, bool negative, byte label)
        {
            if (value < 0) { value *= -1; }
            uint val = (uint)Math.Round(value);
            return GetEncoded(val, bitLength, negative, label);
        }
        public byte[] GetEncoded(uint value, int bitLength, bool negative, byte label)
        {
            // Builds a 32-character binary string: parity placeholder P, two 1 bits, sign
            // placeholder S, a 20-bit data area, and an 8-bit label that first passes through
            // Util.Reverse.
            String label_bits = Convert.ToString(Util.Reverse(label), 2).PadLeft(8, '0');
            String value_bits = Convert.ToString(value, 2).PadLeft(bitLength, '0');

            // An oversized value is only logged. A value needing more than 20 bits makes the
            // string longer than 32 digits, which Convert.ToInt32 rejects with an exception.
            if (value_bits.Length > bitLength)
            {
                Logger.Error("GetEncoded() has a bug (check resolution), expected " + bitLength + " bits, got " + value_bits.Length);
            }

            if (negative)
            {
                // Negative values are stored as two's complement cut to bitLength bits: 5 in 15
                // bits gives -5, whose low 15 bits are 111111111111011.
                value_bits = Convert.ToString(~ (int)value + 1, 2).PadLeft(32, '0').Substring(32 - bitLength, bitLength);
            }

            // Fields shorter than 20 bits are padded with zeros on the right, so the value sits at
            // the top of the data area, next to the sign bit.
            String rawData = "P11S" + value_bits.PadRight(20, '0') + label_bits;

            if (negative)
            {
                rawData = rawData.Replace('S', '1');
            }
            else
            {
                rawData = rawData.Replace('S', '0');
            }

            // Parity is set last because it counts every other bit in the word.
            rawData = SetParityBit(rawData);

            // The 32 digits are parsed as a signed int, where a leading 1 gives a negative number.
            // BitConverter turns that int into bytes in host byte order, and the bytes pass
            // through Util.Reverse before being returned.
            return Util.Reverse(BitConverter.GetBytes(Convert.ToInt32(rawData, 2)));
        }

        public byte[] GetEncodedDate(long time_tMs)
        {
            // The date comes from whole seconds since 1970, so milliseconds are dropped.
            DateTime t = new DateTime(1970, 1, 1).AddSeconds(time_tMs / 1000);
            int tens, ones, month, year;
            ones = t.Day;
            tens = ones / 10;
            ones = ones - (tens * 10);
            month = t.Month;
            int monthTens = month / 10;
            month = month - (monthTens * 10);
            year = t.Year - 2000;
            int yearTens = year / 10;
            year = year - (yearTens * 10);

            String label_bits = Convert.ToString(Util.Reverse((byte)176), 2).PadLeft(8, '0');

            // Day, month and the last two year digits go in as separate decimal digits. Day tens
            // take 2 bits, day ones 4, month tens 1, month ones 4, year tens 4 and year ones 4;
            // then come the SDI bits and label 176, making 32 bits with parity.
            String rawData = "P11" + GetBits((byte)tens, 2) + GetBits((byte)ones, 4)
                                + GetBits((byte)monthTens, 1) + GetBits((byte)month, 4) + GetBits((byte)yearTens, 4)
                                + GetBits((byte)year, 4) + SDI + label_bits;

            rawData = SetParityBit(rawData);

            return Util.Reverse(BitConverter.GetBytes(Convert.ToInt32(rawData, 2)));
        }

        public byte[] GetEncodedHHMMSS(long time_tMs)
        {
            String label_bits = Convert.ToString(Util.Reverse((byte)104), 2).PadLeft(8, '0');
            DateTime t = new DateTime(1970, 1, 1).AddSeconds(time_tMs / 1000);
            // Time of day is stored as plain binary fields: a 5-bit hour, 6-bit minute, 6-bit
            // second, three zero bits and label 104, with the same prefix and parity as the other
            // words.
            String rawData = "P110" + GetBits((byte)t.Hour, 5) + GetBits((byte)t.Minute, 6) + GetBits((byte)t.Second, 6) + "000" + label_bits;

            rawData = SetParityBit(rawData);

            return Util.Reverse(BitConverter.GetBytes(Convert.ToInt32(rawData, 2)));
        }
        #endregion
        private String GetBits(byte value, int count)
        {
            return Convert.ToString(value, 2).PadLeft(count, '0');
        }

        private String TwosComp(String bval)
        {
            String temp = "";
            for (int i = 0; i < bval.Length; i++)
            {
                if (bval[i] == '0')
                {
                    temp += '1';
                }
                else
                {
                    temp += '0';
                }
            }
            return temp;
        }

        /**
           * Find the next second in which we have data.
           * Why can't we jus tpick the beginning of a second; why would we look for the next second with data?
           * Because the data isn't always present in any given second; so you search the for the next second 
           * with data in it so you have a chance at writing *something* for that second; since we can potentially
           * be missing the data on the front of a time packet.
           */
        private int FindNextSecond(int index, List<ION100Log> logs)
        {
            if (index < 0 || index >= logs.Count) { return -1; }
            // Compares whole seconds: starting from a record at 5400 ms, a later record at 5900 ms
            // is skipped and one at 6100 ms is returned. An out-of-range index, or no later
            // second, gives -1.
            long start = logs[index].time_tMs / 1000;
            for (int i = index + 1; i < logs.Count; i++)
            {
                if (start < logs[i].time_tMs / 1000)
                {
                    return i;
                }
            }
            return -1;
        }

        private String SetParityBit(String bits)
        {
            // Counts the 1s in every position except P. An odd count sets P to 0 and an even count
            // sets P to 1, so the finished word always has an odd number of 1 bits.
            int count = 0;
            for (int i = 0; i < bits.Length; i++)
            {
                if (bits[i] == '1') { count++; } 
            }

            if (count % 2 == 1)
            {
                return bits.Replace('P', '0');
            }

            return bits.Replace('P', '1');
        }
    }
}
