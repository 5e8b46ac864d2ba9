/*
 * Notification types for push-to-talk events, each parsing the Payload that the Notification base
 * extracts from the raw message. Group status and talker position are delegated to their FromBytes
 * parsers; the rest read the first byte as a group number or status and any remaining bytes as
 * ASCII text.
 */
using System;
using System.Text;
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    public class PTTGroupStatusChangeNotification : Notification
    {
        public PTTGroupInfo GroupInfo { get; set; }

        public PTTGroupStatusChangeNotification(byte[] bytes)
            : base(bytes)
        {
            Console.WriteLine("PTTGroupStatusChangeNotification");
            GroupInfo = PTTGroupInfo.FromBytes(Payload);
        }
    }

    public class PTTGroupVoiceStartNotification : Notification
    {
        public byte GroupNumber { get; set; }
        public string GroupName { get; set; }

        public PTTGroupVoiceStartNotification(byte[] bytes)
            : base(bytes)
        {
            // Expects at least one payload byte: byte 0 is the group number and every later byte
            // belongs to the name, so [3, 'A', 'B'] gives group 3 named "AB".
            GroupNumber = Payload[0];
            GroupName = Encoding.ASCII.GetString(Payload, 1, Payload.Length - 1);
        }
    }

    public class PTTGroupVoiceStopNotification : Notification
    {
        public byte GroupNumber { get; set; }

        public PTTGroupVoiceStopNotification(byte[] bytes)
            : base(bytes)
        {
            GroupNumber = Payload[0];
        }
    }

    public class PTTTalkerPositionChangeNotification : Notification
    {
        public PTTTalkerPosition TalkerPosition { get; set; }

        public PTTTalkerPositionChangeNotification(byte[] bytes)
            : base(bytes)
        {
            TalkerPosition = PTTTalkerPosition.FromBytes(Payload);
        }
    }

    public class PTTTalkFloorChangeNotification : Notification
    {
        public byte ResponseStatus { get; set; }

        public PTTTalkFloorChangeNotification(byte[] bytes)
            : base(bytes)
        {
            // Raw status byte; the connection manager compares it with
            // PTTRequestTalkGroupFloorResult.Sucess to decide whether this unit holds the floor.
            ResponseStatus = Payload[0];
        }
    }

    public class PTTTransceiverNameChangeNotification : Notification
    {
        public string TransceiverName { get; set; }

        public PTTTransceiverNameChangeNotification(byte[] bytes)
            : base(bytes)
        {
            // The whole payload is the name; ASCII decoding turns any byte above 0x7F into '?'.
            TransceiverName = Encoding.ASCII.GetString(Payload, 0, Payload.Length);
	    }
    }
}
