/*
 * Command classes that each build one framed message for a SkyNode and store it in Bytes. Each
 * constructor picks a message ID and sub-ID and computes the total length as 5 header bytes, plus
 * data, plus 2 footer bytes. It then gets a buffer from StartMsg, copies any data in starting at
 * index 5, and calls FinishMsg to complete the frame. Voice commands and the no-data read queries
 * pass ATTN as the frame type. The write commands (messaging parameters and perform command) pass
 * SKYNODE_ATTN instead.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using Newtonsoft.Json;
using Calvarex.Common.Utilities;

using Calvarex.Common.DeviceAPI;


namespace Calvarex.Common.SkyNode
{
    // This module defines a connection and connection manager for communicating
    // with a connected SkyNode over USB

    // Device commands for SkyNode
    internal class RequestCallStateCommand : Command
    {
        /// <summary>
        /// Builds a fixed seven-byte request with no data; the frame type passed to StartMsg is ATTN (8).
        /// </summary>
        public RequestCallStateCommand()
            : base()
        {
            byte msgID = DeviceConstants.VOICE_COMMAND;
            byte msgSubID = DeviceConstants.VC_REQUEST_CALL_STATE;
            int length = 7; // [len]|ID|SUBID|CKSUM
            
            // Create the payload
            byte[] bytes = base.StartMsg(msgID, msgSubID, length, DeviceConstants.ATTN); // no data
            base.FinishMsg(bytes);

            // Make it so
            Bytes = bytes;
        }
    }

    /// <summary>
    /// Asks the device for its capabilities. It is a bare seven-byte frame, built the same way as
    /// the other read queries.
    /// </summary>
    internal class RequestCapabilitiesCommand : Command
    {
        public RequestCapabilitiesCommand()
            : base()
        {
            byte msgID = DeviceConstants.DATA_READ_COMMAND;
            byte msgSubID = DeviceConstants.DRC_GET_SKYNODE_CAPABILITIES;
            int length = 7; // [len]|ID|SUBID|CKSUM - no data
            
            byte[] bytes = base.StartMsg(msgID, msgSubID, length, DeviceConstants.ATTN);
            base.FinishMsg(bytes);

            Bytes = bytes;
        }
    }

    public class RequestChangeMessagingParametersCommand : Command
    {
        public RequestChangeMessagingParametersCommand(MessagingParameterSet parameters)
            : base()
        {
            // Example: 10 parameter bytes give msgLength 17. The parameters fill indexes 5–14, and
            // the last two bytes are left for FinishMsg.
            byte[] paramBytes = parameters.ToByteArray();

            byte msgID = DeviceConstants.DATA_WRITE_COMMAND;
            byte msgSubID = DeviceConstants.DWC_CHANGE_MESSAGE_INTERFACE_PARAMS;
            int msgLength = 5 + paramBytes.Length + 2; // header + param byte length + footer
            // Unlike the query commands, which pass ATTN (8), this request passes SKYNODE_ATTN (7)
            // as the frame type.
            int frameType = DeviceConstants.SKYNODE_ATTN;

            // Create the payload
            byte[] bytes = base.StartMsg(msgID, msgSubID, msgLength, frameType);

            // Move the message data in
            Array.Copy(paramBytes, 0, bytes, 5, paramBytes.Length);

            // Make it so
            base.FinishMsg(bytes);
            Bytes = bytes;
        }
    }

    internal class RequestDTMFToneCommand : Command
    {
        // char will contain one of {0, 1, 2, 3, 4, 5, 6, 7, 8, 9, *, #}
        public RequestDTMFToneCommand(char tone)
            : base()
        {
            byte msgID = DeviceConstants.VOICE_COMMAND;
            byte msgSubID = DeviceConstants.VC_DTMF_TONE;
            // The frame is 8 bytes: the 7-byte empty frame plus the single tone byte at index 5.
            int length = 8; // one data byte

            // Create the payload
            byte[] bytes = base.StartMsg(msgID, msgSubID, length, DeviceConstants.ATTN);
            // The cast keeps the character's code, so '5' is sent as 0x35 and '#' as 0x23. Nothing
            // here checks that the character is one of the listed tones.
            bytes[5] = (byte)tone;

            base.FinishMsg(bytes);

            // Make it so
            Bytes = bytes;
        }
    }

    /// <summary>
    /// GPS, system information and system status requests differ only in sub-ID. Each is a
    /// seven-byte frame with no data.
    /// </summary>
    internal class RequestGPSDataCommand : Command
    {
        public RequestGPSDataCommand()
            : base()
        {
            byte msgID = DeviceConstants.DATA_READ_COMMAND;
            byte msgSubID = DeviceConstants.DRC_GET_GPSDATA_12BYTE;
            int length = 7; // [len]|ID|SUBID|CKSUM - no data
            
            byte[] bytes = base.StartMsg(msgID, msgSubID, length, DeviceConstants.ATTN);
            base.FinishMsg(bytes);

            Bytes = bytes;
        }
    }

    internal class RequestSystemInformationCommand : Command
    {
        public RequestSystemInformationCommand()
            : base()
        {
            byte msgID = DeviceConstants.DATA_READ_COMMAND;
            byte msgSubID = DeviceConstants.DRC_GET_SYSTEM_INFO;
            int length = 7; // [len]|ID|SUBID|CKSUM - no data
            
            byte[] bytes = base.StartMsg(msgID, msgSubID, length, DeviceConstants.ATTN); // no data
            base.FinishMsg(bytes);

            Bytes = bytes;
        }
    }

    internal class RequestSystemStatusCommand : Command
    {
        public RequestSystemStatusCommand()
            : base()
        {
            byte msgID = DeviceConstants.DATA_READ_COMMAND;
            byte msgSubID = DeviceConstants.DRC_GET_SYSTEM_STATUS;
            int length = 7; // [len]|ID|SUBID|CKSUM - no data
            
            byte[] bytes = base.StartMsg(msgID, msgSubID, length, DeviceConstants.ATTN); // no data
            base.FinishMsg(bytes);

            Bytes = bytes;
        }
    }

    internal class RequestToPerformCommandCommand : Command
    {
        /// <summary>
        /// A raw payload is framed as given, with any length. This constructor bypasses the flag
        /// encoding below.
        /// </summary>
        public RequestToPerformCommandCommand(byte[] payload)
        {
            Bytes = GetBytes(payload);
        }

        public RequestToPerformCommandCommand(
            bool emergencyOn = false, bool emergencyOff = false,
            bool event1On = false, bool event1Off = false,
            bool event2On = false, bool event2Off = false,
            bool event3On = false, bool event3Off = false)
        {
            // Each flag sets one bit of the first payload byte: emergency on/off is bits 0/1,
            // event1 bits 2/3, event2 bits 4/5 and event3 bits 6/7. Example: emergencyOn plus
            // event2Off gives 0x01 | 0x20 = 0x21. Setting both On and Off for the same item sets
            // both bits.
            byte opCodes = 0x00;
            if (emergencyOn)
            {
                opCodes |= 0x01;
            }
            if (emergencyOff)
            {
                opCodes |= 0x02;
            }
            if (event1On)
            {
                opCodes |= 0x04;
            }
            if (event1Off)
            {
                opCodes |= 0x08;
            }
            if (event2On)
            {
                opCodes |= 0x10;
            }
            if (event2Off)
            {
                opCodes |= 0x20;
            }
            if (event3On)
            {
                opCodes |= 0x40;
            }
            if (event3Off)
            {
                opCodes |= 0x80;
            }

            // The flag form always sends four payload bytes, the opcode byte followed by three
            // zeros, so the frame is 11 bytes long.
            Bytes = GetBytes(new byte[] { opCodes, 0x00, 0x00, 0x00 });
        }

        private byte[] GetBytes(byte[] payload)
        {
            byte msgID = DeviceConstants.DATA_WRITE_COMMAND;
            byte msgSubID = DeviceConstants.DWC_REQUEST_PERFORM_COMMAND;
            // 7 covers the 5 header bytes and 2 footer bytes, leaving room for the payload at
            // indexes 5 onward.
            int length = 7 + payload.Length;

            // Create the payload
            byte[] bytes = base.StartMsg(msgID, msgSubID, length, DeviceConstants.SKYNODE_ATTN);

            // Move the payload in
            Array.Copy(payload, 0, bytes, 5, payload.Length);
            // FinishMsg runs after the payload copy, so it completes the frame over the final
            // payload bytes.
            base.FinishMsg(bytes);
            return bytes;
        }
    }

    public class RequestVoiceCallCommand : Command
    {
        public RequestVoiceCallCommand()
            : base()
        {
            byte msgID = DeviceConstants.VOICE_COMMAND;
            byte msgSubID = DeviceConstants.VC_CALL_INIT;
            int length = 7; // [len]|ID|SUBID|CKSUM - no data
            
            byte[] bytes = base.StartMsg(msgID, msgSubID, length, DeviceConstants.ATTN); // no data
            base.FinishMsg(bytes);

            Bytes = bytes;
        }

        public RequestVoiceCallCommand(string phoneNumber)
        {
            // The length comes from the UTF-8 byte count, not the character count. No terminator
            // is appended after the number.
            byte[] numberBytes = Encoding.UTF8.GetBytes(phoneNumber);
            byte msgID = DeviceConstants.VOICE_COMMAND;
            byte msgSubID = DeviceConstants.VC_CALL_INIT;
            int msgLength = 5 + numberBytes.Length + 2; // header + number + footer
            int frameType = DeviceConstants.ATTN;

            // The dialled number is written to the debug log.
            Logger.Debug("RequestVoiceCallCommand Instantiated: ID {0} SUBID {1} NUMBER {2}", msgID, msgSubID, phoneNumber);
            // Create the payload
            byte[] bytes = base.StartMsg(msgID, msgSubID, msgLength, frameType);

            // Move the phone number in
            Array.Copy(numberBytes, 0, bytes, 5, numberBytes.Length);

            // Make it so
            base.FinishMsg(bytes);
            Bytes = bytes;
        }
    }

    internal class TerminateVoiceCallCommand : Command
    {
        public TerminateVoiceCallCommand()
            : base()
        {
            // Ends the current call with a bare seven-byte voice frame.
            byte msgID = DeviceConstants.VOICE_COMMAND;
            byte msgSubID = DeviceConstants.VC_CALL_TERMINATE;
            int length = 7; // [len]|ID|SUBID|CKSUM - no data
            
            byte[] bytes = base.StartMsg(msgID, msgSubID, length, DeviceConstants.ATTN); // no data
            base.FinishMsg(bytes);

            Bytes = bytes;
        }
    }
}
