using System;
using System.Collections.Generic;
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode
{
    // Device commands for SkyNode messaging, EEPROM and volume, built like those in EOL.cs.

    /// <summary>
    /// Reads EEPROM locations (0x20/source). Payload: per location a big-endian 16-bit address and
    /// a one-byte length. The reply carries the data of all locations back to back.
    /// </summary>
    internal class EEPROMReadCommand : Command
    {
        public EEPROMReadCommand(DeviceConstants.EEPROM source, List<int> addresses, List<int> lengths)
        {
            byte[] bytes = base.StartMsg(DeviceConstants.DATA_READ_COMMAND, (byte)source, 7 + 3 * addresses.Count, DeviceConstants.ATTN);
            for (int i = 0; i < addresses.Count; i++)
            {
                bytes[5 + 3 * i] = (byte)(addresses[i] >> 8);
                bytes[6 + 3 * i] = (byte)addresses[i];
                bytes[7 + 3 * i] = (byte)lengths[i];
            }
            base.FinishMsg(bytes);
            Bytes = bytes;
        }
    }

    /// <summary>
    /// Writes EEPROM segments (0x40/target). Payload: per segment a big-endian 16-bit address, a
    /// one-byte length, then the data.
    /// </summary>
    internal class EEPROMWriteCommand : Command
    {
        public EEPROMWriteCommand(DeviceConstants.EEPROM target, List<int> addresses, List<byte[]> data)
        {
            int length = 7;
            foreach (byte[] segment in data)
            {
                length += 3 + segment.Length;
            }
            byte[] bytes = base.StartMsg(DeviceConstants.DATA_WRITE_COMMAND, (byte)target, length, DeviceConstants.SKYNODE_ATTN);
            int offset = 5;
            for (int i = 0; i < addresses.Count; i++)
            {
                bytes[offset++] = (byte)(addresses[i] >> 8);
                bytes[offset++] = (byte)addresses[i];
                bytes[offset++] = (byte)data[i].Length;
                Array.Copy(data[i], 0, bytes, offset, data[i].Length);
                offset += data[i].Length;
            }
            base.FinishMsg(bytes);
            Bytes = bytes;
        }
    }

    /// <summary>
    /// Queues an SBD message (0x10/extra info); the payload is the message bytes.
    /// </summary>
    internal class IssueSBDCommand : Command
    {
        public IssueSBDCommand(byte[] payload, DeviceConstants.SBDExtraInfo extraInfo)
        {
            byte[] bytes = base.StartMsg(DeviceConstants.SBD_COMMAND, (byte)extraInfo, 7 + payload.Length, DeviceConstants.SKYNODE_ATTN);
            Array.Copy(payload, 0, bytes, 5, payload.Length);
            base.FinishMsg(bytes);
            Bytes = bytes;
        }
    }

    internal class QueryForNewMessagesCommand : Command
    {
        public QueryForNewMessagesCommand()
        {
            byte[] bytes = base.StartMsg(DeviceConstants.MESSAGE_COMMAND, DeviceConstants.MC_QUERY_FOR_NEW_MESSAGES, 7, DeviceConstants.ATTN); // no data
            base.FinishMsg(bytes);
            Bytes = bytes;
        }
    }

    internal class QueryForNextMessageCommand : Command
    {
        public QueryForNextMessageCommand()
        {
            byte[] bytes = base.StartMsg(DeviceConstants.MESSAGE_COMMAND, DeviceConstants.MC_QUERY_FOR_NEXT_MESSAGE, 7, DeviceConstants.ATTN); // no data
            base.FinishMsg(bytes);
            Bytes = bytes;
        }
    }

    /// <summary>
    /// Asks for the send status of a message; the payload is its big-endian 16-bit ID.
    /// </summary>
    internal class QueryMessageStatusCommand : Command
    {
        public QueryMessageStatusCommand(ushort messageID)
        {
            byte[] bytes = base.StartMsg(DeviceConstants.MESSAGE_COMMAND, DeviceConstants.MC_QUERY_MESSAGE_SEND_STATUS, 9, DeviceConstants.ATTN);
            bytes[5] = (byte)(messageID >> 8);
            bytes[6] = (byte)messageID;
            base.FinishMsg(bytes);
            Bytes = bytes;
        }
    }

    /// <summary>
    /// Sets the call volume; one data byte, the level 0 to 7.
    /// </summary>
    internal class RequestAdjustVolumeCommand : Command
    {
        public RequestAdjustVolumeCommand(byte level)
        {
            byte[] bytes = base.StartMsg(DeviceConstants.VOICE_COMMAND, DeviceConstants.VC_ADJUST_VOLUME, 8, DeviceConstants.ATTN);
            bytes[5] = level;
            base.FinishMsg(bytes);
            Bytes = bytes;
        }
    }
}
