using System;
using System.Text;
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;

namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// A message received by the unit (0x11/0xE0). Payload: a timestamp-valid byte (0x01 valid),
    /// a big-endian 32-bit Unix timestamp, then the UTF-8 text.
    /// </summary>
    public class NewMessageNotification : Notification
    {
        public NewMessageNotification(byte[] bytes) : base(bytes)
        {
            if (Payload.Length >= 5)
            {
                timetampValid = Payload[0] == 0x01;
                Timestamp = DateUtil.DecodeUnixTimeStamp(Payload, 1, 4);
                Message = Encoding.UTF8.GetString(Payload, 5, Payload.Length - 5);
            }
        }

        public string Message { get; private set; }
        public DateTime Timestamp { get; private set; }
        public bool timetampValid { get; private set; }
    }

    /// <summary>
    /// A queued message has been transmitted (0x11/0x10). Payload: its big-endian 16-bit ID.
    /// </summary>
    public class MessageTransmitCompleteNotification : Notification
    {
        public MessageTransmitCompleteNotification(byte[] bytes) : base(bytes)
        {
            if (Payload.Length >= 2)
            {
                MessageID = (ushort)((Payload[0] << 8) + Payload[1]);
            }
        }

        public ushort MessageID { get; private set; }
    }
}
