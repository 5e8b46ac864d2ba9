/*
 * Unpacks one buffered message from the device reply, reading fields in payload order: message
 * count, timestamp-valid flag, timestamp, CCB and message text. Each field is filled only when the
 * payload is long enough to hold it, so a short reply leaves the later properties at their
 * defaults.
 */
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;
using System;
using System.Text;

namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// Response containing the next message in the device buffer
    /// </summary>
    internal class QueryForNextMessageResponse : Response
    {
        public QueryForNextMessageResponse(byte[] bytes) : base(bytes)
        {
            if (Payload.Length >= 1)
                NumberOfMessages = Payload[0];
            else
            {
                NumberOfMessages = 0;
                return;
            }
            if (Payload.Length >= 2)
            {
                // Only the exact value 0x01 sets the flag; any other byte leaves it false.
                if (Payload[1] == 0x01) // 0x00 => invalid, 0x01 => valid
                    TimeStampValid = true;
            }
            if (Payload.Length >= 6)
            {
                try
                {
                    // Needs the bytes at indices 2 through 5, which the length check of 6
                    // guarantees. If decoding throws an out-of-range error, the error is logged
                    // and the current UTC time is used instead, and TimeStampValid is not cleared.
                    TimeStamp = DateUtil.DecodeUnixTimeStamp(Payload, 2, 5);
                }
                catch (ArgumentOutOfRangeException exception)
                {
                    Logger.ErrorEx("Exception thrown while decoding GPS timestamp", exception);
                    TimeStamp = DateTime.UtcNow;
                }

            }
            if (Payload.Length >= 7)
            {
                CCB = Payload[6];
            }
            // Every byte from index 7 to the end is decoded as UTF-8; with fewer than eight bytes
            // Message stays null.
            if (Payload.Length >= 8)
            {
                // Try to convert to string
                Message = Encoding.UTF8.GetString(Payload, 7, Payload.Length - 7);
            }
        }

        public byte NumberOfMessages { get; set; }
        public byte CCB { get; set; }
        public DateTime TimeStamp { get; set; }
        public bool TimeStampValid { get; set; }
        public string Message { get; set; }
    }
}
