/*
 * Requests GPS data from the device, waiting only 500 ms, and stores the time, data and validity
 * flag from the reply.
 */
using System;
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;

namespace Calvarex.Common.SkyNode
{
    internal class RequestGPSDataConversation : ConversationBase
    {
        public DateTime GpsTime { get { return this.gpsTime; } }

        public GPSData GpsData { get { return this.gpsData; } }

        public bool DataValid { get { return this.valid; } }

        private DateTime gpsTime;
        private GPSData gpsData;
        private bool valid;

        protected override bool RunConversation()
        {
            IssueCommand(new RequestGPSDataCommand());

            WaitForResponse(500);

            RequestGPSDataResponse response = this.Response as RequestGPSDataResponse;

            if (response == null)
            {
                return false;
            }

            this.gpsTime = response.GpsTime;
            this.gpsData = response.GpsData;
            this.valid = response.DataValid;

            // Success follows the reply's validity flag. A well-formed reply with invalid data
            // therefore returns false, although its fields are still stored.
            return this.valid;
        }
    }
}
