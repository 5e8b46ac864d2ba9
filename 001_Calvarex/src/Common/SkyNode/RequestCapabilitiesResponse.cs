/*
 * Decodes two 16-bit big-endian bit fields from the capabilities reply: the first holds system
 * features and the second holds I/O lines. Each flag is exposed as a boolean by masking. A field
 * missing from a short payload stays 0, so all its flags read false.
 */
using Calvarex.Common.DeviceAPI;
using System;

namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// Response containing the SkyModemNode capabilities
    /// Response to a DDH Request
    /// </summary>
    internal class RequestCapabilitiesResponse : Response
    {
        /// <summary>
        /// Bit masks within systemCapabilities; bits not listed here are not read.
        /// </summary>
        private const ushort SYS_SBD_RECEIVE = 0x01;
        private const ushort SYS_SBD_SEND = 0x02;
        private const ushort SYS_SMS_RECEIVE = 0x04;
        private const ushort SYS_SMS_SEND = 0x08;
        private const ushort SYS_VOICE_CALL_API_CTRL = 0x10;
        private const ushort SYS_SERIAL_SECURITY = 0x4000;

        private UInt16 systemCapabilities;
        private UInt16 ioCapabilities;

        public RequestCapabilitiesResponse(Byte[] bytes) : base(bytes)
        {
            systemCapabilities = 0;
            ioCapabilities = 0;

            if (Payload.Length >= 2)
            {
                // Combines bytes 0 and 1 high byte first. For [0x40, 0x03] the value is 0x4003, so
                // SBDReceive, SBDSend and APISerialSecurity are true and the SMS and voice flags
                // are false.
                systemCapabilities = (UInt16)((Payload[0] << 8) + Payload[1]);
            }

            if (Payload.Length >= 4)
            {
                ioCapabilities = (UInt16)((Payload[2] << 8) + Payload[3]);
            }
        }

        #region SkyModemNode Capabilities
        public bool SBDReceive => (systemCapabilities & SYS_SBD_RECEIVE) != 0;

        public bool SBDSend => (systemCapabilities & SYS_SBD_SEND) != 0;

        public bool SMSReceive => (systemCapabilities & SYS_SMS_RECEIVE) != 0;

        public bool SMSSend => (systemCapabilities & SYS_SMS_SEND) != 0;

        public bool APICallControl => (systemCapabilities & SYS_VOICE_CALL_API_CTRL) != 0;

        public bool APISerialSecurity => (systemCapabilities & SYS_SERIAL_SECURITY) != 0;
        #endregion

        #region I/O Capabilities
        /// <summary>
        /// I/O bits by position: 0 to 5 are inputs 1 to 6, 7 is ignition, 8 to 10 are the analog
        /// inputs and 11 is output 1. Bit 6 is not read by any property.
        /// </summary>
        public bool Input1Avail => (ioCapabilities & (1 << 0)) != 0;

        public bool Input2Avail => (ioCapabilities & (1 << 1)) != 0;

        public bool Input3Avail => (ioCapabilities & (1 << 2)) != 0;

        public bool Input4Avail => (ioCapabilities & (1 << 3)) != 0;

        public bool Input5Avail => (ioCapabilities & (1 << 4)) != 0;

        public bool Input6Avail => (ioCapabilities & (1 << 5)) != 0;

        public bool IGNInputAvail => (ioCapabilities & (1 << 7)) != 0;

        public bool AnalogIn1Avail => (ioCapabilities & (1 << 8)) != 0;

        public bool AnalogIn2Avail => (ioCapabilities & (1 << 9)) != 0;

        public bool AnalogIn3Avail => (ioCapabilities & (1 << 10)) != 0;

        public bool Out1Avail => (ioCapabilities & (1 << 11)) != 0;
        #endregion
    }
}
