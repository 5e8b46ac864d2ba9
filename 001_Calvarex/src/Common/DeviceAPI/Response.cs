namespace Calvarex.Common.DeviceAPI
{
    using Calvarex.Common.Utilities;
    using System;
    using System.Text;

    /// <summary>
    /// A frame received from the device: 5-byte header, payload, then the CRC with its high byte
    /// first. ResponseFactory picks the subclass from the class and code bytes.
    /// </summary>
    public class Response
    {
        private byte[] bytes;
        private byte[] payload;
        private int messageCRC;
        private int calculatedCRC;

        public Response(byte[] bytes)
        {
            this.bytes = bytes;
            this.payload = new byte[bytes.Length - DeviceConstants.HEADER_LENGTH - DeviceConstants.CRC_LENGTH];
            Array.Copy(bytes, DeviceConstants.HEADER_LENGTH, this.payload, 0, this.payload.Length);

            calculatedCRC = Util.getCrc(bytes, 0, bytes.Length - DeviceConstants.CRC_LENGTH);
            messageCRC = (bytes[bytes.Length - 2] << 8) + bytes[bytes.Length - 1];
        }

        /// <summary>
        /// The whole frame as received.
        /// </summary>
        public byte[] Bytes
        {
            get { return bytes; }
        }

        /// <summary>
        /// The bytes between the header and the CRC.
        /// </summary>
        protected byte[] Payload
        {
            get { return payload; }
        }

        /// <summary>
        /// The CRC that was sent, or -1 if it did not match the calculated one.
        /// </summary>
        public int CRC
        {
            get { return CRCPassed ? messageCRC : -1; }
        }

        public bool CRCPassed
        {
            get { return messageCRC == calculatedCRC; }
        }

        /// <summary>
        /// Big-endian unsigned value of count (at most 4) payload bytes from offset.
        /// </summary>
        protected uint ReadNumber(int offset, int count)
        {
            uint value = 0;
            for (int i = 0; i < count; i++)
            {
                value = (value << 8) | payload[offset + i];
            }
            return value;
        }

        /// <summary>
        /// Reads a zero-terminated ASCII string from the payload and moves offset past its terminator.
        /// </summary>
        protected string ReadString(ref int offset)
        {
            int end = Array.IndexOf(payload, (byte)0, offset);
            if (end < 0)
            {
                end = payload.Length;
            }
            string text = Encoding.ASCII.GetString(payload, offset, end - offset);
            offset = end + 1;
            return text;
        }
    }
}
