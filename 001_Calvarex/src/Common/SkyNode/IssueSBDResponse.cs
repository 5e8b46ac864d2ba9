/*
 * Reads the queueing status and the message ID from the reply to a submitted SBD message. The
 * status byte comes first and the two-byte ID follows it.
 */
using Calvarex.Common.DeviceAPI;
using System;

namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// Response to an IssueSBD command, containing the status of the submitted message
    /// </summary>
    internal class IssueSBDResponse : Response
    {
        private string responseStatus;
        private UInt16 messageID;

        public IssueSBDResponse(byte[] bytes)
            : base(bytes)
        {
            if (Payload.Length >= 1)
            {
                responseStatus = getResponseStatus(Payload[0]);
            }
            if (Payload.Length >= 3)
            {
                // Builds a big-endian 16-bit ID from bytes 1 and 2, e.g. 0x12 and 0x34 give
                // 0x1234, which is 4660. With fewer than three bytes the ID stays 0.
                messageID = (UInt16)((Payload[1] << 8) + Payload[2]);
            }
        }

        private string getResponseStatus(byte code)
        {
            switch (code)
            {
                case 0x01:
                    return "Message successfully queued.";
                case 0x11:
                    return "Message successfully queued, but overwrote oldest message in buffer.";
                case 0x10:
                    return "Message queue full, message not stored.";
                default:
                    return "Message status unkown.";
            }
        }

        public string ResponseStatus => responseStatus;

        public UInt16 MessageID => messageID;
    }
}
