/*
 * Static helpers used across the program: hex and UTF-16 conversion, gzip compression, names for
 * report codes, degree formatting and parsing, the 6-byte position encoding that GPSData decodes,
 * bit extraction, an XOR checksum, CRC-16, e-mail checking and task timeouts. The helpers keep no
 * state apart from the constant MASK and SHIFT tables used by ExtractBits. Failures in Compress
 * and Decompress are logged through Logger and turned into null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Calvarex.Common.Utilities
{
    public static class Util
    {

        /// <summary>
        /// Uses the same 2^24 span as GPSData.FULL_RANGE_LATLONG, so encoding here and decoding
        /// there agree.
        /// </summary>
        private const Int32 MAGIC_LATLONG_FACTOR = 16777216; //ok, it's 2^24

        /// <summary>
        /// Each byte becomes two uppercase hex digits followed by a space, and the final space is
        /// cut, so {0x0A, 0xFF} gives "0A FF". At least one byte is needed, because an empty array
        /// makes the Substring length -1 and it throws.
        /// </summary>
        public static string GetHexString(byte[] bytes)
        {
            var sb = new StringBuilder();

            foreach (var b in bytes)
                sb.Append(b.ToString("X2") + " ");

            string result = sb.ToString();
            return result.Substring(0, result.Length - 1);
        }

        /// <summary>
        /// Returns the UTF-16 little-endian bytes of the string, two per character. Null or empty
        /// input gives null, which SimpleDecrypt turns back into an empty string.
        /// </summary>
        public static byte[] SimpleEncrypt(string str)
        {
            if ((str == null) || (str.Length == 0))
            {
                return null;
            }

            UnicodeEncoding t_byteConverter = new UnicodeEncoding();
            return t_byteConverter.GetBytes(str);
        }

        public static string SimpleDecrypt(byte[] str)
        {
            if (str == null) { return string.Empty; }

            UnicodeEncoding t_byteConverter = new UnicodeEncoding();
            char[] t_charArray = new char[t_byteConverter.GetCharCount(str, 0, str.Length)];
            t_byteConverter.GetDecoder().GetChars(str, 0, str.Length, t_charArray, 0);
            return new string(t_charArray);
        }

        /// <summary>
        /// If the last space sits before index 100, or there is no space (index -1), only the final
        /// character is dropped. Otherwise the text is cut at that space, so a last space at index
        /// 120 keeps the first 120 characters.
        /// </summary>
        public static string CutOneWord(string text)
        {
            int index = text.LastIndexOf(' ');
            if (index < 100)
            {
                return text.Substring(0, text.Length - 1);
            }
            else
            {
                return text.Substring(0, index);
            }
        }

        public static byte[] Compress(byte[] data)
        {
            if (data == null)
            {
                return null;
            }
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (System.IO.Compression.GZipStream zip = new System.IO.Compression.GZipStream(ms, CompressionMode.Compress))
                    {
                        zip.Write(data, 0, data.Length);
                        // Closing the gzip stream flushes the remaining compressed data and the
                        // gzip footer; reading ms before this would give an incomplete archive.
                        // ToArray still works on the closed MemoryStream.
                        zip.Close();
                        return ms.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Compress() " + ex.ToString());
            }
            return null;
        }

        public static byte[] Decompress(byte[] data)
        {
            // Output grows byte by byte in a list until Read returns 0. Null input, or data that
            // is not valid gzip, throws inside the try and yields null after logging.
            List<Byte> d = new List<Byte>();

            try
            {

                using (MemoryStream stream = new MemoryStream(data))
                {
                    using (var zipStream = new GZipStream(stream, CompressionMode.Decompress))
                    {
                        byte[] buf = new byte[4096];
                        int read = 1;
                        while (read > 0)
                        {
                            read = zipStream.Read(buf, 0, 4096);
                            for (var i = 0; i < read; i++)
                            {
                                d.Add(buf[i]);
                            }
                        }
                    }
                }


                return d.ToArray();
            }
            catch (Exception ex)
            {
                Logger.ErrorEx("Exception decompressing gzip file: ", ex);
                return null;
            }


        }


        /// <summary>
        /// Indexed by bit position within a byte, counting from the most significant bit: MASK
        /// picks the bit and SHIFT moves it down to bit 0.
        /// </summary>
        static Int32[] MASK = { 0x80, 0x40, 0x20, 0x10, 0x08, 0x04, 0x02, 0x01 };
        static Int32[] SHIFT = { 7, 6, 5, 4, 3, 2, 1, 0 };

        /// <summary>
        /// True for the three codes LookupRC names Position Report (0x34, 0x81, 0xE8), plus 0x87
        /// and 0x00.
        /// </summary>
        internal static Boolean IsPosition(Int32 rc)
        {
            switch (rc)
            {
                case 0x00:
                case 0x34:
                case 0x81:
                case 0x87:
                case 0xE8:
                    return true;
                default:
                    return false;
            }
        }

        #region RC dictionary

        /// <summary>
        /// Unlisted codes come back as their decimal text, so 0xFF gives "255". The last three
        /// cases lie above the one-byte range.
        /// </summary>
        public static String LookupRC(int rc)
        {
            switch (rc)
            {
                //Real Time
                case 0x34:
                    return "Position Report";
                //Power
                case 0x50:
                    return "Access";
                case 0x61:
                    return "Power Up";
                case 0x62:
                    return "Power Down";
                case 0x63:
                    return "Event Button";
                //Technical
                case 0x80:
                    return "Old Protocol 128";
                case 0x81:
                    return "Position Report";
                case 0x82:
                    return "Startup/First Fix";
                case 0x83:
                    return "ShutDown Imminent";
                case 0x84:
                    return "Emergency";
                case 0x85:
                    return "Polled";
                case 0x86:
                    return "Pausing/Taxiing";
                case 0x87:
                    return "On Ground";
                case 0x88:
                    return "Non-Standard Startup";
                case 0x89:
                    return "Vehicle Stop";
                case 0x8a:
                    return "Poll Acknowledgement";

                case 0x8c:
                    return "Test Message";
                case 0x8d:
                    return "AES Key Updated";
                case 0x90:
                    return "Ignition On";
                case 0x91:
                    return "Ignition Off";
                case 0x98:
                    return "Emergency On";
                case 0x99:
                    return "Emergency Off";
                case 0x9a:
                    return "WOW Switch On/On Ground";
                case 0x9b:
                    return "WOW Switch Off/In Air";
                case 0x9c:
                    return "Event 1 On";
                case 0x9d:
                    return "Event 1 Off";
                case 0x9e:
                    return "Event 2 On";
                case 0x9f:
                    return "Event 2 Off";
                case 0xa0:
                    return "Event 3 On";
                case 0xa1:
                    return "Event 3 Off";
                case 0xa2:
                    return "Tracking Disable Engaged";
                case 0xa3:
                    return "Tracking Disable Disengaged";
                case 0xa5:
                    return "Event 4 On";
                case 0xa6:
                    return "Event 4 Off";
                case 0xa7:
                    return "Event 5 On";
                case 0xa8:
                    return "Event 5 Off";
                case 0xa9:
                    return "Event 6 On";
                case 0xaa:
                    return "Event 6 Off";
                case 0xc0:
                    return "Landing Heuristic";
                case 0xc1:
                    return "Takeoff Heuristic";
                case 0xc2:
                    return "Altitude above threshold";
                case 0xc3:
                    return "Altitude below threshold";
                case 0xc4:
                    return "Altitude Exception: Rapid Elevation Decrease";
                case 0xc5:
                    return "Geofence Exception";
                case 0xc6:
                    return "Out of gate";
                case 0xc7:
                    return "In Gate";
                case 0xc8:
                    return "Non-standard Takeoff";
                case 0xc9:
                    return "Non-standard Landing";
                case 0xca:
                    return "Landing Approach";
                case 0xcb:
                    return "Entering Safe Region";

                //Store and Forward
                case 0xe8:
                    return "Position Report";
                case 0xf5:
                    return "Data";
                case 0xf6:
                    return "Data with Time";
                case 0xf7:
                    return "Text Message";
                case 0xf8:
                    return "Data with GPS/Time/IO";
                case 0xfa:
                    return "PTA12 Msg";
                case 0x101:
                    return "Late Reporting";
                case 0x102:
                    return "Enter Geo-fence";
                case 0x103:
                    return "Exit Geo-fence";
                default:
                    return rc + "";
            }
        }
        #endregion
        /// <summary>
        /// Formats as whole degrees, decimal minutes to two places, and the hemisphere, so -33.5
        /// gives "33 30.00 S". N2 follows the current culture's separators.
        /// </summary>
        public static String GetDegreesCalvarex(double calvarex)
        {
            String hemi = "N";
            if (calvarex < 0)
            {
                calvarex = calvarex * -1;
                hemi = "S";
            }

            double deg = Math.Floor(calvarex);
            double min = calvarex - deg;
            min = min * 60.0;

            return deg + " " + min.ToString("N2") + " " + hemi;
        }

        public static String GetDegreesLong(double lng)
        {
            String hemi = "E";
            if (lng < 0)
            {
                lng = lng * -1;
                hemi = "W";
            }

            double deg = Math.Floor(lng);
            double min = lng - deg;
            min = min * 60.0;

            return deg + " " + min.ToString("N2") + " " + hemi;
        }

        /// <summary>
        /// Reverse of the GPSData decoding: 3 big-endian bytes for calbefen measured from 90°N,
        /// then 3 for longitude measured eastward. For example 45°S becomes 135/180 × 2^24 =
        /// 0xC00000.
        /// </summary>
        public static byte[] CalvarexLongTo6BytePositionFormat(double calbefen, double longitude)
        {
            List<byte> bytes = new List<byte>();

            double newCalvarex;
            if (calbefen < 0)
            {
                newCalvarex = 90 + Math.Abs(calbefen);
            }
            else
            {
                newCalvarex = 90 - calbefen;
            }
            newCalvarex = newCalvarex / 180;
            newCalvarex = newCalvarex * MAGIC_LATLONG_FACTOR;

            // The cast truncates toward zero. On little-endian hosts the bytes are reversed to
            // big-endian, so Skip(1) drops the top byte and keeps the low 24 bits.
            var calvarex = BitConverter.GetBytes((int)newCalvarex);

            if (BitConverter.IsLittleEndian)
            {
                calvarex = calvarex.Reverse().ToArray();
            }

            bytes.AddRange(calvarex.Skip(1).Take(3));

            double newLng;
            if (longitude < 0)
            {
                // West longitudes are folded into 180 to 360, so -90 gives 270/360 × 2^24 =
                // 0xC00000, which GPSData decodes back to 90 W.
                newLng = 360 - Math.Abs(longitude);
            }
            else
            {
                newLng = longitude;
            }

            newLng = newLng / 360;
            newLng = newLng * MAGIC_LATLONG_FACTOR;

            var lng = BitConverter.GetBytes((int)newLng);

            if (BitConverter.IsLittleEndian)
            {
                lng = lng.Reverse().ToArray();
            }

            bytes.AddRange(lng.Skip(1).Take(3));

            return bytes.ToArray();
        }

        public static Double getDD(Decimal degIn, String hem)
        {
            Double l_ff = getDD(degIn);

            // Only exactly "S" or "W" negates the value; any other hemisphere text leaves it
            // positive.
            if (hem.Equals("S") || hem.Equals("W"))
            {
                l_ff *= -1;
            }
            return l_ff;
        }

        /// <summary>
        /// Reads a degrees-and-minutes number such as 4530.5 (45 degrees, 30.5 minutes). How many
        /// leading digits are degrees depends on the value's size: three from 10000 up, two from
        /// 1000, one from 100, and none below 100. So 4530.5 splits into "45" and "30.5", giving 45
        /// + 30.5/60.
        /// </summary>
        public static Double getDD(Decimal degIn)
        {
            Double l_dff = Decimal.ToDouble(degIn);

            String l_stFF = l_dff.ToString();

            Double deg;
            Double decMin;

            if (l_dff >= 10000)
            {
                deg = Double.Parse(l_stFF.Substring(0, 3));
                decMin = Double.Parse(l_stFF.Substring(3)) / 60;
            }
            else if ((l_dff >= 1000) && (l_dff < 10000))
            {
                deg = Double.Parse(l_stFF.Substring(0, 2));
                decMin = Double.Parse(l_stFF.Substring(2)) / 60;
            }
            else if ((l_dff >= 100) && (l_dff < 1000))
            {
                deg = Double.Parse(l_stFF.Substring(0, 1));
                decMin = Double.Parse(l_stFF.Substring(1, (l_stFF.Length - 1))) / 60;
            }
            else
            {
                deg = 0;
                decMin = Double.Parse(l_stFF.Substring(0)) / 60;
            }

            // Rounds the minutes part to six decimal places of a degree, so 45 + 0.5083333…
            // returns 45.508333.
            decMin = decMin * 1000000;

            decMin = Math.Round(decMin);
            decMin = decMin / 1000000;

            return (deg + decMin);
        }

        /// <summary>
        /// Swaps the elements at i and i + 1, so i must be at most names.Length - 2.
        /// </summary>
        public static void Swap(String[] names, Int32 i)
        {
            String temp = names[i];
            names[i] = names[i + 1];
            names[i + 1] = temp;
        }

        /// <summary>
        /// Reads len bits starting at bit bitidx, counting from the most significant bit of
        /// bytes[0], and returns them with the first bit read as the highest. For {0xB4} (1011
        /// 0100), bitidx 2 and len 3 give 0b110 = 6.
        /// </summary>
        public static Int32 ExtractBits(Byte[] bytes, Int32 bitidx, Int32 len)
        {
            Int32 value = 0;
            for (Int32 i = 0; i < len; i++)
            {
                Int32 byteidx = bitidx / 8;
                Int32 bitmask = bitidx % 8;

                Int32 b = (bytes[byteidx] & MASK[bitmask]) >> SHIFT[bitmask];
                value += b << (len - i - 1);
                bitidx++;
            }
            return value;
        }

        /// <summary>
        /// XORs every byte of the whole buffer. start and stop are not used, and the buffer must
        /// not be empty. For {0x12, 0x34} the result is 0x26.
        /// </summary>
        public static byte getSbdChecksum(byte[] buffer, int start, int stop)
        {
            byte cs = buffer[0];
            for (int i = 1; i < buffer.Length; i++)
            {
                cs ^= buffer[i];
            }

            return cs;
        }

        /// <summary>
        /// CRC over the first len bytes.
        /// </summary>
        public static int getCrc(byte[] buffer, int len)
        {
            return getCrc(buffer, 0, len);
        }

        /// <summary>
        /// Bitwise CRC-16 with polynomial 0x1021 and initial value 0xFFFF, with each byte fed most
        /// significant bit first and no final XOR. stop is exclusive, and the loop also ends at the
        /// buffer's end, so an overlong stop is tolerated. A start at or past stop returns 0xFFFF.
        /// </summary>
        public static int getCrc(List<byte> buffer, int start, int stop)
        {
            int crc = 0xffff;
            for (int i = start; i < stop && i < buffer.Count; i++)
            {
                for (int j = 7; j >= 0; j--)
                {
                    int tmp = (buffer[i] >> j & 1) ^ (crc >> 15);
                    crc <<= 1;
                    if (tmp > 0) crc ^= 0x1021;
                    // Masking keeps crc to 16 bits after each left shift, which is what makes crc
                    // >> 15 the top bit.
                    crc &= 0xffff;
                }
            }


            return crc;
        }

        /// <summary>
        /// Same algorithm as the List overload, applied to an array.
        /// </summary>
        public static int getCrc(byte[] buffer, int start, int stop)
        {
            int crc = 0xffff;
            for (int i = start; i < stop && i < buffer.Length; i++)
            {
                for (int j = 7; j >= 0; j--)
                {
                    int tmp = (buffer[i] >> j & 1) ^ (crc >> 15);
                    crc <<= 1;
                    if (tmp > 0) crc ^= 0x1021;
                    crc &= 0xffff;
                }
            }

            return crc;
        }

        #region email
        public static bool IsValidEmailAddress(string email)
        {
            try
            {
                MailAddress m = new MailAddress(email);
                // Requiring the parsed address to equal the input rejects forms with a display
                // name or angle brackets. Null, empty or malformed input makes MailAddress throw,
                // which gives false.
                return ((m.Address == email) && (email.Contains("@")) && (email.Length > 1));
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Races the task against a delay. If the delay finishes first, a TimeoutException is
        /// thrown, but the task is not cancelled and keeps running. A timeout of -1 waits without
        /// limit, as Task.Delay treats it as infinite.
        /// </summary>
        public static async Task<T> WithTimeout<T>(this Task<T> task, int timeoutMS)
        {
            if (await Task.WhenAny(task, Task.Delay(timeoutMS)) == task)
                return await task;

            throw new TimeoutException("Task timed out");
        }

        /// <summary>
        /// The TimeoutException, or the task's own exception, is delivered through the returned
        /// task.
        /// </summary>
        public static async Task WithTimeout(this Task task, int timeout)
        {
            if (await Task.WhenAny(task, Task.Delay(timeout)) == task)
            {
                // Awaiting the finished task rethrows its exception, if it has one, instead of
                // returning normally.
                await task;
                return;
            }

            throw new TimeoutException("Task timed out");
        }
        #endregion
    }
}
