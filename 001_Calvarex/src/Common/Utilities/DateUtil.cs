/*
 * Converts between DateTime and millisecond Unix timestamps, and decodes two binary time formats
 * from byte arrays. DecodeTimestamp unpacks a bit-packed date, while DecodeUnixTimeStamp reads a
 * 4-byte big-endian count of seconds and scales it to milliseconds for UnixTimeStampToDateTime.
 */
using System;

namespace Calvarex.Common.Utilities
{
    public static class DateUtil
    {
        public static DateTime UnixEpoch()
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        }

        public static DateTime UnixTimeStampToDateTime(long timestamp)
        {
            return UnixEpoch().AddMilliseconds(timestamp);
        }

        public static long DateTimeToUnixTimeStamp(DateTime dateTime)
        {
            var time = dateTime;
            // Local and Unspecified values are converted first, with ToUniversalTime treating
            // Unspecified as local. The cast then drops any fraction of a millisecond.
            if (time.Kind != DateTimeKind.Utc)
            {
                time = dateTime.ToUniversalTime();
            }
            return (long)(time - UnixEpoch()).TotalMilliseconds;
        }

        /// <summary>
        /// stop is inclusive and sets how much is decoded: one byte gives only the year (plus
        /// 2000), two bytes add month and day, three add the hour, and four or more add minute and
        /// second. The fields use 6, 4, 5, 5, 6 and 6 bits. A zero month or day, or any
        /// out-of-range part, makes the DateTime constructor throw.
        /// </summary>
        public static DateTime DecodeTimestamp(byte[] source, int start, int stop)
        {
            if(stop < start)
            {
                throw new ArgumentException("Stop index less than start index");
            }

            int year = source[start] >> 2 ;
            year += 2000;

            if(start == stop)
            {
                return new DateTime(year, 1, 1);
            }

            // The month's high two bits are the first byte's low two bits, and its low two bits
            // are the second byte's top two, so 0b10 and 0b01 give month 9.
            int month = (source[start] & 0x03) << 2;
            month += (source[start + 1] >> 6);

            int day = (source[start + 1] & 0x3E) >> 1;

            if(start + 1 == stop)
            {
                return new DateTime(year, month, day); 
            }

            int hour = (source[start + 1] & 0x01) << 4;
            hour += (source[start + 2] >> 4);

            if(start +2 == stop)
            {
                return new DateTime(year, month, day, hour, 0, 0);
            }

            int minute = (source[start + 2] & 0x0F) << 2;
            minute += (source[start + 3] >> 6);

            int second = (source[start + 3] & 0x3F);

            return new DateTime(year, month, day, hour, minute, second);

        }

        public static DateTime DecodeUnixTimeStamp(byte[] source, int start, int stop)
        {
            if(stop < start)
            {
                throw new ArgumentException("Stop index less than start index");
            }

            if((stop - start) != 3)
            {
                throw new ArgumentException("Length of timestamp must be 4 bytes.");
            }

            long timestamp = source[start] << 24;
            timestamp |= (long)source[start+1] << 16;
            timestamp |= (long)source[start+2] << 8;
            timestamp |= (long)source[start+3];

            return UnixTimeStampToDateTime(timestamp * 1000); //timestamp is second-based, but we need milliseconds
        }
    }
}
