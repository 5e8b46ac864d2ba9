using System;
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// Reads device mode, GPS and SatCom status, and a packed I/O status byte.
    /// </summary>
    internal class RequestSystemStatusConversation : ConversationBase
    {
        #region Properties

        /// <summary>
        /// The operation mode of the device.
        /// </summary>
        public String OpMode
        {
            get { return this.opMode; }
        }

        /// <summary>
        /// The gps status.
        /// </summary>
        public String GpsStatus
        {
            get { return this.gpsStatus; }
        }

        /// <summary>
        /// The SatCom volume.
        /// </summary>
        public int SatComVolume
        {
            get { return this.satComVolume; }
        }

        /// <summary>
        /// The SatCom signal strength.
        /// </summary>
        public int SatComSignalStrength
        {
            get { return this.satComSignalStrength; }
        }

        /// <summary>
        /// The SatCom status.
        /// </summary>
        public String SatComStatus
        {
            get { return this.satComStatus; }
        }

        /// <summary>
        /// The status of output 1.
        /// </summary>
        public bool Out1
        {
            // Bit 0 of ioStatus is output 1. Bits 1 to 6 are inputs 1 to 6, and bit 7 is ignition.
            // For example 0x83 means output 1, input 1 and ignition are set.
            get { return (this.ioStatus & 0x01) == 0x01; }
        }

        /// <summary>
        /// The status of input 1.
        /// </summary>
        public bool In1
        {
            get { return (this.ioStatus & 0x02) == 0x02; }
        }

        /// <summary>
        /// The status of input 2.
        /// </summary>
        public bool In2
        {
            get { return (this.ioStatus & 0x04) == 0x04; }
        }

        /// <summary>
        /// The status of input 3.
        /// </summary>
        public bool In3
        {
            get { return (this.ioStatus & 0x08) == 0x08; }
        }

        /// <summary>
        /// The status of input 4.
        /// </summary>
        public bool In4
        {
            get { return (this.ioStatus & 0x10) == 0x10; }
        }

        /// <summary>
        /// The status of input 5.
        /// </summary>
        public bool In5
        {
            get { return (this.ioStatus & 0x20) == 0x20; }
        }

        /// <summary>
        /// The status of input 6.
        /// </summary>
        public bool In6
        {
            get { return (this.ioStatus & 0x40) == 0x40; }
        }

        /// <summary>
        /// The status of ignition input.
        /// </summary>
        public bool IgnIn
        {
            get { return (this.ioStatus & 0x80) == 0x80; }
        }

        #endregion

        #region Conversation Logic

        /// <summary>
        /// Run the conversation by building and sending the request command and parsing the response.
        /// </summary>
        protected override bool RunConversation()
        {
            base.IssueCommand(new RequestSystemStatusCommand());
            // Only 500 ms is allowed for this reply.
            base.WaitForResponse(500);

            RequestSystemStatusResponse response = this.Response as RequestSystemStatusResponse;

            // With no reply, ioStatus stays 0, so every I/O property reads false and the strings
            // stay null.
            if(response == null)
            {
                return false;
            }

            this.opMode = response.OpMode;
            this.gpsStatus = response.GpsStatus;
            this.satComVolume = response.SatComVolume;
            this.satComSignalStrength = response.SatComSignalStrength;
            this.satComStatus = response.SatComStatus;
            this.ioStatus = response.IOStatus;

            return true;
        }

        #endregion

        #region Member Variables

        private string opMode;
        private string gpsStatus;
        private int satComVolume;
        private int satComSignalStrength;
        private string satComStatus;
        private byte ioStatus;

        #endregion
    }
}
