namespace Calvarex.Common.DeviceAPI
{
    using Calvarex.Common.Utilities;

    /// <summary>
    /// A frame sent to the device: [type][class][code][length hi][length lo][payload][CRC hi][CRC lo].
    /// The length counts the payload only; the CRC (Util.getCrc) covers every byte before it.
    /// Subclasses build Bytes with StartMsg, fill the payload, then call FinishMsg.
    /// </summary>
    public class Command
    {
        public Command()
        {
        }

        /// <summary>
        /// The raw frame written to the stream.
        /// </summary>
        public byte[] Bytes { get; set; }

        /// <summary>
        /// Allocates a frame of totalLength bytes and writes its header.
        /// </summary>
        /// <param name="type">First byte: DeviceConstants.ATTN (0x08) or SKYNODE_ATTN (0x07).</param>
        protected byte[] StartMsg(byte commandClass, byte commandCode, int totalLength, int type = DeviceConstants.ATTN)
        {
            byte[] bytes = new byte[totalLength];
            int payloadLength = totalLength - DeviceConstants.HEADER_LENGTH - DeviceConstants.CRC_LENGTH;
            bytes[0] = (byte)type;
            bytes[1] = commandClass;
            bytes[2] = commandCode;
            bytes[3] = (byte)(payloadLength >> 8);
            bytes[4] = (byte)(payloadLength);
            return bytes;
        }

        /// <summary>
        /// Writes the CRC, high byte first, into the last two bytes.
        /// </summary>
        protected byte[] FinishMsg(byte[] bytes)
        {
            int crc = Util.getCrc(bytes, 0, bytes.Length - DeviceConstants.CRC_LENGTH);
            bytes[bytes.Length - 2] = (byte)(crc >> 8);
            bytes[bytes.Length - 1] = (byte)(crc);
            return bytes;
        }

        /// <summary>
        /// Writes the text, one byte per character, followed by a zero byte.
        /// </summary>
        protected void AddNullTerminatedString(byte[] bytes, int offset, string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                bytes[offset + i] = (byte)text[i];
            }
            bytes[offset + text.Length] = 0;
        }
    }
}
