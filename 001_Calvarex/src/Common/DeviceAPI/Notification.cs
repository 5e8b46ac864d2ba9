namespace Calvarex.Common.DeviceAPI
{
    using Calvarex.Common.Utilities;
    using System;

    /// <summary>
    /// A received packet has a 5-byte header, then the payload, then a 2-byte CRC with its high
    /// byte first.
    /// </summary>
    public class Notification
    {
        protected byte[] bytes;

        protected byte[] payload;
        private int messageCRC;
        private int calculatedCRC;

        /// <summary>
        /// Base Notification constructor.
        /// </summary>
        /// <param name="bytes">
        /// Bytes to initialize the command to. This is the raw data of the command to be sent.
        /// </param>
        protected Notification(byte[] bytes)
        {
            this.bytes = bytes;
            // For example, a 12-byte packet gives 12 - 5 - 2 = 5 payload bytes. The array must
            // hold at least 7 bytes, or the negative size throws OverflowException.
            this.payload = new byte[bytes.Length - DeviceConstants.HEADER_LENGTH - DeviceConstants.CRC_LENGTH];

            Array.Copy(bytes, DeviceConstants.HEADER_LENGTH, this.payload, 0, this.payload.Length);

            //Calculate CRC
            calculatedCRC = Util.getCrc(bytes, 0, bytes.Length - DeviceConstants.CRC_LENGTH);

            //Get CRC bytes from array
            messageCRC = (bytes[bytes.Length - 2] << 8) + bytes[bytes.Length - 1];
        }

        /// <summary>
        /// Returns the payload portion (all bytes minus the 5 header bytes and last 2 crc bytes) of the notification.
        /// </summary>
        protected byte[] Payload
        {
            get
            {
                return payload;
            }
        }

        /// <summary>
        /// This CRC that was sent. Will be -1 if the CRC did not match the calculated CRC.
        /// </summary>
        public int CRC
        {
            get
            {
                if (CRCPassed)
                {
                    return messageCRC;
                }

                return -1;
            }
        }

        /// <summary>
        /// Defines if the CRCs match (includes all but the last 2 bytes).
        /// </summary>
        public bool CRCPassed
        {
            get
            {
                return messageCRC == calculatedCRC;
            }
        }
        /// <summary>
        /// Byte acknowledgement to send, if needed.
        /// </summary>
        /// <returns></returns>
        public virtual byte[] ACK()
        {
            // A 7-byte packet with no payload that echoes bytes 1 and 2 of the notification. The
            // 0x00 and 0xFF in the last two places are overwritten by the CRC.
            byte[] ackBytes = { DeviceConstants.ACK, bytes[1], bytes[2], 0x00, 0x00, 0x00, 0xFF };
            int CRC = Util.getCrc(ackBytes, 0, ackBytes.Length - DeviceConstants.CRC_LENGTH);
            // High byte first, matching how the received CRC is read in the constructor.
            ackBytes[5] = (byte) (CRC >> 8);
            ackBytes[6] = (byte) (CRC);
            return ackBytes;
        }
    }
}
