// STAND-IN: a classic SkyNode unit (S200-001) behind a test stream. Not the device's firmware; it
// answers the frames of Calvarex.Common.SkyNode from its own state: EEPROM banks (the phonebook is
// 20 slots of 38 bytes at MCU address 5120), call state, volume, operating mode, SBD outbox and
// inbox, GPS position. Compiled into the test project only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Testing;
using Calvarex.Common.Utilities;

namespace Calvarex.Stubs
{
    public class SkyNodeTestStream : DeviceTestStream
    {
        public const int Serial = 42;
        public readonly Dictionary<DeviceConstants.EEPROM, byte[]> Eeprom = new Dictionary<DeviceConstants.EEPROM, byte[]>();
        public DeviceConstants.CallState CallState = DeviceConstants.CallState.IDLE;
        public string LastDialled;
        public byte Volume = 3;
        public byte OpMode;
        public double Latitude = 47.5, Longitude = 8.25;
        public byte[] MessagingParameters = { 0x08, 0x00 };
        public readonly Dictionary<ushort, byte[]> Outbox = new Dictionary<ushort, byte[]>();
        public readonly HashSet<ushort> Transmitted = new HashSet<ushort>();
        public readonly Queue<string> Inbox = new Queue<string>();
        public int Resets;
        private ushort nextMessageID = 0x100;

        public SkyNodeTestStream()
        {
            commandQueue = new Queue<byte[]>();
            replyQueue = new Queue<byte[]>();
            inputBuffer = new List<byte>();
            foreach (DeviceConstants.EEPROM bank in Enum.GetValues(typeof(DeviceConstants.EEPROM)))
                Eeprom[bank] = new byte[8192];
            this.SetDescription(DeviceConstants.ConnectionMethod.USB, "Test stream - SkyNode stand-in", "stand-in skynode");
        }

        /// <summary>
        /// A message arrives from the satellite: it goes to the inbox and the unit sends a
        /// new-message notification (valid timestamp, Unix seconds, text).
        /// </summary>
        public void Receive(string text)
        {
            Inbox.Enqueue(text);
            replyQueue.Enqueue(Frame(DeviceConstants.SKYNODE_ATTN, DeviceConstants.MESSAGE_NOTIFICATION, DeviceConstants.MN_NEW_MESSAGE,
                new byte[] { 0x01 }.Concat(UnixTime()).Concat(Encoding.UTF8.GetBytes(text)).ToArray()));
        }

        protected override byte[] selectReply(byte[] command)
        {
            byte cls = command[1], code = command[2];
            byte[] data = command.Skip(5).Take(command.Length - 7).ToArray();
            switch (cls)
            {
                case DeviceConstants.DATA_READ_COMMAND:
                    return Read(code, data) ?? buildNAK(command);
                case DeviceConstants.DATA_WRITE_COMMAND:
                    return Write(code, data) ?? buildNAK(command);
                case DeviceConstants.VOICE_COMMAND:
                    return Voice(code, data) ?? buildNAK(command);
                case DeviceConstants.SBD_COMMAND:
                    if (Outbox.Count - Transmitted.Count >= 10)
                        return Ack(command, 0x10);
                    Outbox[nextMessageID] = data;
                    return Ack(command, 0x01, (byte)(nextMessageID >> 8), (byte)nextMessageID++);
                case DeviceConstants.MESSAGE_COMMAND:
                    return Messages(code, data) ?? buildNAK(command);
                case DeviceConstants.SHARED_COMMAND_HEXC0:
                    if (code != DeviceConstants.SHC_REBOOT)
                        break;
                    Resets++;
                    return Ack(command);
            }
            return buildNAK(command);
        }

        private byte[] Read(byte code, byte[] data)
        {
            switch (code)
            {
                case DeviceConstants.SH2_REQUEST_PROTOCOL_VERSION:
                    return ReadReply(code, 0x00, 0x05);
                case DeviceConstants.DRC_GET_SYSTEM_INFO:
                    // serial, model 0x21 (S200-001), MCU firmware 300, 150, 200, IMEI 300 1234 5678 9012, modem 77
                    return ReadReply(code, 0x00, Serial, 0x21, 0x01, 0x2C, 0x00, 0x96, 0x00, 0xC8,
                        0x01, 0x2C, 0x04, 0xD2, 0x16, 0x2E, 0x23, 0x34, 0x00, 0x4D);
                case DeviceConstants.SH2_REQUEST_DEVICE_INFO:
                    return ReadReply(code, new byte[] { 0, 0, 0, Serial, 0x00, 0x05 }.Concat(Encoding.ASCII.GetBytes("S200-001\0S300\0")).ToArray());
                case DeviceConstants.DRC_GET_SYSTEM_STATUS:
                    bool inCall = CallState == DeviceConstants.CallState.CONNECTED;
                    return ReadReply(code, OpMode, 0x02, (byte)(Volume << 4 | 4), 0x02, 0x00, (byte)(inCall ? 0x02 : 0x01),
                        (byte)(Outbox.Count - Transmitted.Count), (byte)Inbox.Count, 0x81);
                case DeviceConstants.DRC_GET_SKYNODE_CAPABILITIES:
                    return ReadReply(code, 0x00, 0x0F, 0x08, 0xBF);
                case DeviceConstants.DRC_GET_GPSDATA_12BYTE:
                    int lat = (int)((90 - Latitude) * 16777216 / 180), lon = (int)(Longitude * 16777216 / 360);
                    DateTime t = DateTime.UtcNow;
                    return ReadReply(code, 0x01, (byte)(lat >> 16), (byte)(lat >> 8), (byte)lat, (byte)(lon >> 16), (byte)(lon >> 8), (byte)lon,
                        0x10, 0x00, 0x00, 0x00, 0x00, 0x15,
                        (byte)((t.Year - 2000) << 2 | t.Month >> 2), (byte)(t.Month << 6 | t.Day << 1 | t.Hour >> 4),
                        (byte)(t.Hour << 4 | t.Minute >> 2), (byte)(t.Minute << 6 | t.Second));
            }
            byte[] bank;
            if (!Eeprom.TryGetValue((DeviceConstants.EEPROM)code, out bank))
                return null;
            List<byte> read = new List<byte>();
            for (int i = 0; i + 2 < data.Length; i += 3)
                read.AddRange(bank.Skip((data[i] << 8) + data[i + 1]).Take(data[i + 2]));
            if (code != DeviceConstants.DRC_READ_EEPROM_MCU)
                read.Insert(0, 0x01);
            return ReadReply(code, read.ToArray());
        }

        private byte[] Write(byte code, byte[] data)
        {
            byte[] bank;
            if (code == DeviceConstants.DWC_CHANGE_MESSAGE_INTERFACE_PARAMS)
            {
                MessagingParameters = data;
                return Reply(DeviceConstants.DATA_WRITE_COMMAND, code, data);
            }
            if (code == DeviceConstants.DWC_REQUEST_PERFORM_COMMAND)
            {
                if ((data[0] & (byte)DeviceConstants.RequestPerformCommandFields.EMERGENCY_ON) != 0)
                    OpMode = (byte)DeviceConstants.SkyNodeOpMode.Emergency;
                if ((data[0] & (byte)DeviceConstants.RequestPerformCommandFields.EMERGENCY_OFF) != 0)
                    OpMode = (byte)DeviceConstants.SkyNodeOpMode.Normal;
                return Reply(DeviceConstants.DATA_WRITE_COMMAND, code);
            }
            if (!Eeprom.TryGetValue((DeviceConstants.EEPROM)code, out bank))
                return null;
            for (int i = 0; i + 2 < data.Length; i += 3 + data[i + 2])
                Array.Copy(data, i + 3, bank, (data[i] << 8) + data[i + 1], data[i + 2]);
            return Reply(DeviceConstants.DATA_WRITE_COMMAND, code, 0x01);
        }

        private byte[] Voice(byte code, byte[] data)
        {
            byte status = 0x40;   // could not comply
            switch (code)
            {
                case DeviceConstants.VC_CALL_INIT:
                    if (data.Length == 0 ? CallState == DeviceConstants.CallState.RINGING : CallState == DeviceConstants.CallState.IDLE)
                    {
                        LastDialled = data.Length == 0 ? LastDialled : Encoding.UTF8.GetString(data);
                        CallState = DeviceConstants.CallState.CONNECTED;
                        status = 0x01;
                    }
                    else if (CallState == DeviceConstants.CallState.CONNECTED)
                        status = 0x10;
                    break;
                case DeviceConstants.VC_CALL_TERMINATE:
                    if (CallState == DeviceConstants.CallState.CONNECTED || CallState == DeviceConstants.CallState.DIALING)
                    {
                        CallState = DeviceConstants.CallState.IDLE;
                        status = 0x01;
                    }
                    break;
                case DeviceConstants.VC_REQUEST_CALL_STATE:
                    status = (byte)CallState;
                    break;
                case DeviceConstants.VC_ADJUST_VOLUME:
                    status = Volume = data[0];
                    break;
                case DeviceConstants.VC_DTMF_TONE:
                    status = data[0];
                    break;
                default:
                    return null;
            }
            return Reply(DeviceConstants.VOICE_COMMAND, code, status);
        }

        private byte[] Messages(byte code, byte[] data)
        {
            switch (code)
            {
                case DeviceConstants.MC_QUERY_MESSAGE_SEND_STATUS:
                    ushort id = (ushort)((data[0] << 8) + data[1]);
                    return Reply(DeviceConstants.MESSAGE_COMMAND, code, (byte)(!Outbox.ContainsKey(id) ? 0x88 : Transmitted.Contains(id) ? 0x02 : 0x01));
                case DeviceConstants.MC_QUERY_FOR_NEW_MESSAGES:
                    return Reply(DeviceConstants.MESSAGE_COMMAND, code, (byte)Inbox.Count);
                case DeviceConstants.MC_QUERY_FOR_NEXT_MESSAGE:
                    if (Inbox.Count == 0)
                        return Reply(DeviceConstants.MESSAGE_COMMAND, code, 0x00);
                    string text = Inbox.Dequeue();
                    return Reply(DeviceConstants.MESSAGE_COMMAND, code, new byte[] { (byte)(Inbox.Count + 1), 0x01 }
                        .Concat(UnixTime()).Concat(new byte[] { 0x00 }).Concat(Encoding.UTF8.GetBytes(text)).ToArray());
            }
            return null;
        }

        private static byte[] UnixTime()
        {
            long s = DateUtil.DateTimeToUnixTimeStamp(DateTime.UtcNow) / 1000;
            return new[] { (byte)(s >> 24), (byte)(s >> 16), (byte)(s >> 8), (byte)s };
        }

        private byte[] ReadReply(byte code, params byte[] payload)
        {
            return Reply(DeviceConstants.DATA_READ_COMMAND, code, payload);
        }

        private byte[] Reply(byte cls, byte code, params byte[] payload)
        {
            return Frame(DeviceConstants.ACK, cls, code, payload);
        }

        private byte[] Ack(byte[] command, params byte[] payload)
        {
            return Frame(DeviceConstants.ACK, command[1], command[2], payload);
        }

        private byte[] Frame(byte type, byte cls, byte code, byte[] payload)
        {
            byte[] frame = new byte[7 + payload.Length];
            frame[0] = type;
            frame[1] = cls;
            frame[2] = code;
            Array.Copy(payload, 0, frame, 5, payload.Length);
            return AddCRC(AddLength(frame));
        }
    }
}
