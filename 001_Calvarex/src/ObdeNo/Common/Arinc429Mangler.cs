/*
 * Decodes bit fields from ARINC 429 payload bytes into scaled numbers, and turns device log
 * packets into a flat list of Arinc429Word objects. The list is built from compact packets holding
 * many timestamped payloads and from single-word packets. For compact packets each word's time is
 * worked out backwards from the packet's own time. The constructor flag decides whether the
 * compact deltas are read as milliseconds or as 10 ms ticks. Channel flags can invert every
 * payload bit of channel 1 or channel 2.
 */
using System;
using System.Collections.Generic;
using Calvarex.ObdeNo.Common.Processing;

namespace Calvarex.ObdeNo.Common
{
    public class Arinc429Mangler
    {
        /// <summary>
        /// When false, GetWords treats compact-packet timestamp deltas as 10 ms ticks and
        /// multiplies them by 10; when true they are already milliseconds.
        /// </summary>
        private bool mMillisecondTimestamps;
        /// <summary>
        /// Compact-word deltas above this many milliseconds are logged as a warning in GetWords.
        /// </summary>
        private const int ARINC_429_FRT_WARNING_DELTA_MS = 10000; //in milliseconds

        public Arinc429Mangler(bool millisecondTimestamps)
        {
            this.mMillisecondTimestamps = millisecondTimestamps;
        }

        /// <summary>
        /// Takes the high nibble of the status byte, and only 6 and 7 count as normal; e.g. 0x6F
        /// gives 6 and returns true, while 0x5F gives 5 and returns false.
        /// </summary>
        internal static bool Normal(byte statusByte)
        {
            int status = statusByte >> 4;
            if (status == 6 || status == 7)
            {
                return true;
            }
            return false;
        }

        public double Decode(byte[] data, int bits, double scale, bool heading = false)
        {
            // The sign comes from bit 4 of data[0], the last of its top four bits, which lies just
            // above the 20-bit field masked below.
            string topNibble = Convert.ToString((int)data[0], 2).PadLeft(8, '0').Substring(0, 4);
            bool sign = topNibble[3] == '1';

            // Joins the first three bytes big-endian and keeps only the low 20 bits as the data
            // field.
            int buffer = (data[0] << 16) + (data[1] << 8) + data[2];
            buffer &= 0xFFFFF;

            // For any other width, drops the two lowest bits and then keeps the top `bits` of the
            // remaining 18; e.g. bits = 15 shifts right by 2 + 3 = 5 in all.
            if (bits != 20)
            {
                buffer >>= 2;
                buffer >>= (18 - bits);
            }

            string result = Convert.ToString(buffer, 2).PadLeft(bits, '0');
            // Padding with ones to 32 characters makes Convert.ToInt32 read the string as a
            // negative two's-complement value; e.g. a 15-bit field of all ones with the sign set
            // becomes -1.
            if (sign)
            {
                result = result.PadLeft(32, '1');
            }

            if (!heading) //if we are not doing heading, normal math
            {
                return Convert.ToInt32(result, 2) * scale;
            }
            else //we are doing heading and need a special math
            {
                // Negative headings wrap into the 0 to 360 range by adding 360, e.g. -90 with
                // scale 1 gives 270; a zero result also falls through here and returns 360.0.
                double temp = Convert.ToInt32(result, 2) * scale;
                if (temp > 0)
                {
                    return temp;
                }
                temp *= -1;
                return 360.0 - temp;
            }
        }

        /// <summary>
        /// Uses the same bit extraction as Decode but always applies both shifts and skips the
        /// width padding; the heading result is 360 plus the signed value for either sign, so a
        /// positive 10 gives 370.
        /// </summary>
        public double Process_old(byte[] data, int bits, double scale, bool heading = false)
        {
            string temp = Convert.ToString((int)data[0], 2).PadLeft(8, '0').Substring(0, 4);
            bool sign = temp[3] == '1';

            temp = (Convert.ToString((((data[0] << 16) + (data[1] << 8) + data[2]) & 0xFFFFF) >> 2 >> (18 - bits), 2));

            if (sign)
            {
                temp = temp.PadLeft(32, '1');
            }

            if (!heading)   //if we are not doing heading, normal math
            {
                return Convert.ToInt32(temp, 2) * scale;
            }
            else //we are doing heading and need a special math
            {
                return 360.0 - (Convert.ToInt32(temp, 2) * scale * -1.0);
            }
        }

        /// <summary>
        /// Mirrors the bit order of a byte. The input is scanned from bit 7 down to bit 0, and each
        /// set bit enters the output at 0x80 and moves right on every later pass, so bit 7 ends at
        /// bit 0; e.g. 0xC0 becomes 0x03.
        /// </summary>
        internal static byte Reverse(byte input)
        {
            byte output = 0;
            byte temp;

            temp = 0x80;
            while (Convert.ToInt32(temp) > 0)
            {
                output >>= 1;
                if ((byte)(input & temp) != 0)
                {
                    output |= 0x80;
                }
                temp >>= 1;
            }

            return output;
        }

        /// <summary>
        /// Produces one word per compact payload and one per single-word packet, keeping input
        /// order. Payloads on channel 1 are bit-inverted when cha_flip is set, and those on channel
        /// 2 when chb_flip is set.
        /// </summary>
        internal List<Arinc429Word> GetWords(List<ION100Log> iodata, bool cha_flip, bool chb_flip)
        {
            List<Arinc429Word> data = new List<Arinc429Word>();
            foreach (ION100Log packet in iodata)
            {
                if (packet is Arinc429Compact)
                {
                    Arinc429Compact arincComp = packet as Arinc429Compact;
                    for (int i = 0; i < arincComp.count; i++)
                    {
                        // The delta is normFrt minus the word's timestamp, i.e. how far the word
                        // precedes the packet.
                        long ticksInMsFrt = packet.normFrt - arincComp.timestamps[i];
                        if (arincComp.timestamps[i] < 0)
                        {
                            ticksInMsFrt = packet.normFrt + -1 * arincComp.timestamps[i];
                        }

                        // In tick mode, normFrt 500 and timestamp 480 give 20 ticks, which is 200
                        // ms, so the word is stamped 200 ms before the packet's time_tMs.
                        if (!mMillisecondTimestamps)
                        {
                            ticksInMsFrt = ticksInMsFrt * 10; //times 10 to convert to ms
                        }                       
                        // Writes the computed time back into the packet's own timestamps_ms array,
                        // so the input packet is changed too.
                        arincComp.timestamps_ms[i] = packet.time_tMs - ticksInMsFrt;

                        if (ticksInMsFrt > ARINC_429_FRT_WARNING_DELTA_MS)
                        {
                            Logger.Warn("ARINC 429 FRT {0} is {1} ms different from the ObdeNo log FRT.", i+1, ticksInMsFrt);
                        }
                        else if (ticksInMsFrt < 0)
                        {
                            Logger.Warn("ARINC 429 FRT {0} is recorded as occurring after the ObdeNo log FRT", i+1);
                        }

                        bool flipData = (cha_flip && arincComp.channel == 1) || (chb_flip && arincComp.channel == 2);

                        Arinc429Word word = new Arinc429Word(arincComp.timestamps_ms[i], arincComp.channel, flipData ? (~arincComp.payloads[i]) : arincComp.payloads[i]);
                        data.Add(word);
                    }
                }

                if (packet is Arinc429)
                {
                    Arinc429 arinc429 = packet as Arinc429;
                    // The inverted bytes go into a new array, so the logged payload itself is not
                    // altered.
                    byte[] payload = new byte[4];
                    bool flipData = (cha_flip && arinc429.channel == 1) || (chb_flip && arinc429.channel == 2);
                    for (int i = 0; i < 4; i++)
                    {
                        payload[i] = flipData ? (byte)~(arinc429.payload[i]) : arinc429.payload[i];
                    }

                    Arinc429Word word = new Arinc429Word(arinc429.time_tMs, arinc429.channel, payload);
                    data.Add(word);
                }
            }

            return data;
        }
    }
}
