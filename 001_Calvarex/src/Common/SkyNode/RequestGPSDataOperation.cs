/*
 * Fetches the current GPS data and GPS time from the device through one conversation and keeps
 * both for the caller.
 */
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;
using System;

namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// Operation to retrieve GPS data from the current position
    /// </summary>
    public class RequestGPSDataOperation : Operation
    {
        private DateTime gpsTime;
        private GPSData gpsData;

        public RequestGPSDataOperation()
            : base() { }
        public RequestGPSDataOperation(OperationCompletedCallback callback)
        {
            this.callback = callback;
        }

        protected override bool RunOperation()
        {
            var conv = new RequestGPSDataConversation();
            var success = conv.Run(connection);
            // Both values are copied even when the conversation fails, so check the return value
            // before using them.
            gpsTime = conv.GpsTime;
            gpsData = conv.GpsData;
            return success;
        }

        public DateTime GpsTime
        {
            get { return gpsTime; }
        }

        public GPSData GpsData
        {
            get { return gpsData; }
        }
    }
}
