using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;
using System;

namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// Response containing the current GPS timestamp and GPS data
    /// </summary>
    internal class RequestGPSDataResponse : Response
    {
        private DateTime gpsTime;

        private GPSData gpsData;

        private bool valid;

        /// <summary>
        /// The GPS Time received (value is DateTime.MinValue if not valid)
        /// </summary>
        public DateTime GpsTime => gpsTime;

        /// <summary>
        /// GPS data read (value is GPSData.None if not valid)
        /// </summary>
        public GPSData GpsData => gpsData;

        public bool DataValid => valid;

        public RequestGPSDataResponse(byte[] bytes) : base(bytes)
        {
            // Only a status byte other than 0x01 marks the data invalid. An empty payload is still
            // treated as valid, with default fields.
            if ((Payload.Length >= 1) && (Payload[0] != 0x01))
            {
                gpsData = GPSData.None;
                gpsTime = DateTime.MinValue;
                valid = false;
                return;
            }
            else
                valid = true;

            // Position data occupies bytes 1 to 12 and the timestamp occupies bytes 13 to 16. A
            // shorter payload leaves the missing part at its default.
            if (Payload.Length >= 13)
            {
                gpsData = new GPSData(Payload, 1, 12);
            }
            if (Payload.Length >= 17)
            {
                try
                {
                    gpsTime = DateUtil.DecodeTimestamp(Payload, 13, 16);
                }
                catch (ArgumentOutOfRangeException)
                {
                    gpsTime = DateTime.MinValue;
                    valid = false;
                }
            }
        }
    }
}
