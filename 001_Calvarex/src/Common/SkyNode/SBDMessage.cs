/*
 * Holds one short-burst-data message and builds its issue-command payload once, in the
 * constructor, so messageBytes never changes afterwards. Status, MessageID and Time can change
 * later, and each change raises PropertyChanged through ViewModelBase.SetField. The text
 * constructor encodes the text as UTF-8 and may add an e-mail address. The byte constructor takes
 * a ready-made body, never adds an address, and sets the time.
 */
using System;
using System.Linq;
using System.Text;
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.ViewModels;

namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// A short-burst-data message sent (Direction "MO") or received ("MT") by a SkyNode.
    /// messageBytes, the payload of the issue command, is: peripheral type, payload type, options,
    /// the length of the e-mail address and its ASCII bytes (length 0 for none), then the body:
    /// the UTF-8 text or the form payload.
    /// </summary>
    public class SBDMessage : ViewModelBase
    {
        public enum StatusCode
        {
            Unknown,
            Failed,
            Pending,
            Sent
        }

        public enum PayloadType
        {
            text,
            form
        }

        public enum Options
        {
            display
        }

        public enum PeripheralType
        {
            Unassigned,
            MessengerUncompressed
        }

        private StatusCode status;
        private ushort? messageID;
        private DateTime? time;

        public byte[] messageBytes;

        public SBDMessage(byte[] payload, PayloadType payloadType, Options options, DeviceConstants.SBDExtraInfo extraInfo,
            PeripheralType peripheral, string direction, DateTime time)
        {
            // No address is passed here, so the length byte is 0 and the body comes straight after
            // the four-byte header.
            messageBytes = Encode(peripheral, payloadType, options, null, payload);
            ExtraInfo = extraInfo;
            Direction = direction;
            // Set on the field, not the Time property, so no PropertyChanged is raised during
            // construction; the text constructor leaves Time null.
            this.time = time;
        }

        public SBDMessage(string text, Options options, DeviceConstants.SBDExtraInfo extraInfo, string email, string direction,
            PeripheralType peripheral = PeripheralType.MessengerUncompressed)
        {
            // A null text gives an empty body, while Text below stays null.
            messageBytes = Encode(peripheral, PayloadType.text, options, email, Encoding.UTF8.GetBytes(text ?? ""));
            Text = text;
            ExtraInfo = extraInfo;
            Direction = direction;
        }

        public DeviceConstants.SBDExtraInfo ExtraInfo { get; private set; }
        public string Text { get; private set; }
        public string Direction { get; private set; }

        public StatusCode Status
        {
            get { return status; }
            set { SetField(ref status, value, "Status"); }
        }

        public ushort? MessageID
        {
            get { return messageID; }
            set { SetField(ref messageID, value, "MessageID"); }
        }

        public DateTime? Time
        {
            get { return time; }
            set { SetField(ref time, value, "Time"); }
        }

        private static byte[] Encode(PeripheralType peripheral, PayloadType payloadType, Options options, string email, byte[] body)
        {
            byte[] emailBytes = Encoding.ASCII.GetBytes(email ?? "");
            byte[] header = { (byte)peripheral, (byte)payloadType, (byte)options, (byte)emailBytes.Length };
            return header.Concat(emailBytes).Concat(body).ToArray();
        }
    }
}
