using System.Collections.Generic;
using System.Linq;
using System.Text;

using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;

namespace Calvarex.Common.Testing
{
    /// <summary>First byte of a frame.</summary>
    public enum MessageType : byte
    {
        Ack = DeviceConstants.ACK,
        Command = DeviceConstants.SKYNODE_ATTN,
        Query = DeviceConstants.ATTN,
        Nak = DeviceConstants.NAK
    }

    /// <summary>Second byte of a frame.</summary>
    public enum CommandClass : byte
    {
        RCPCommand = DeviceConstants.SHARED_COMMAND_HEX20,
        RadioControl = DeviceConstants.PTT_COMMAND,
        SystemServices = DeviceConstants.SYSTEM_COMMAND,
        FileIO = DeviceConstants.FILE_COMMAND
    }

    public enum RCPCommand : byte
    {
        GetProtocolVersion = DeviceConstants.SH2_REQUEST_PROTOCOL_VERSION,
        GetProductInfo = DeviceConstants.DRC_GET_SYSTEM_INFO,
        GetSystemStatus = DeviceConstants.DRC_GET_SYSTEM_STATUS,
        GetGPS = DeviceConstants.DRC_GET_GPSDATA_12BYTE,
        GetDeviceInfo = DeviceConstants.SH2_REQUEST_DEVICE_INFO,
        GetVersionInfo = DeviceConstants.SH2_REQUEST_COMMAND_LIST
    }

    public enum SystemServicesCommand : byte
    {
        GetTargetParams = DeviceConstants.SC_GET_TARGET_PARAM,
        Reset = DeviceConstants.SHC_REBOOT,
        ChangeBaudRate = DeviceConstants.SC_BAUD_RATE
    }

    public enum FileIOCommand : byte
    {
        GetDirectory = DeviceConstants.FC_GET_DIR,
        Write = DeviceConstants.FC_WRITE_FILE,
        Read = DeviceConstants.FC_READ_FILE,
        OpenFileStream = DeviceConstants.FC_OPEN_FILE,
        CloseFileStream = DeviceConstants.FC_CLOSE_FILE,
        Delete = DeviceConstants.FC_DELETE_FILE,
        GetDiskUsage = DeviceConstants.FC_DISK_STATUS,
        Sync = DeviceConstants.FC_SYNC,
        GetFileCRC = DeviceConstants.FC_REQ_CRC,
        Commit = DeviceConstants.FC_COMMIT
    }

    public enum PTTCommand : byte
    {
        SetDeviceMode = DeviceConstants.PTT_DEVICE_MODE_SET,
        GetDeviceMode = DeviceConstants.PTT_DEVICE_MODE_GET,
        GetTalkGroupStatus = DeviceConstants.PTT_GROUP_STATUS,
        RequestTalkGroupFloor = DeviceConstants.PTT_REQUEST_TALK_GROUP_FLOOR,
        ReleaseTalkGroupFloor = DeviceConstants.PTT_RELEASE_TALK_GROUP_FLOOR,
        TalkGroupListen = DeviceConstants.PTT_TALK_GROUP_LISTEN,
        EnableTalkTrigger = DeviceConstants.PTT_TALK_TRIGGER_ENABLE,
        GetTransceiverName = DeviceConstants.PTT_TRANSCEIVER_NAME
    }

    /// <summary>
    /// Canned replies of the test streams, laid out as ResponseFactory and the response classes
    /// read them. Each property returns a new array, since the streams edit replies in place.
    /// The ObdeNo unit is serial 1234, firmware 1.0.30, hardware OBN-200, protocol 0x0106, with
    /// a 4000 KB disk of which 3000 KB are used. Its file CRC reply is 0x0000, the CRC of a file
    /// that ends in the CRC of what comes before.
    /// </summary>
    public static class TestDeviceReplies
    {
        public static byte[] ProtocolVersionReply
        {
            get { return Reply(CommandClass.RCPCommand, (byte)RCPCommand.GetProtocolVersion, 0x01, 0x06); }
        }

        public static byte[] SystemResetReply
        {
            get { return Reply(CommandClass.SystemServices, (byte)SystemServicesCommand.Reset); }
        }

        public static byte[] GetTargetParamsReply
        {
            get
            {
                byte[] strings = Encoding.ASCII.GetBytes("1234\01.0.30\0OBN-200\000:11:22:33:44:55\0MOD C\0GPS,IMU\0");
                byte[] numbers = { 0x00, 0x02, 0x00, 0x05, 0x00, 0x00, 0x04, 0xD2 };
                return Reply(CommandClass.SystemServices, (byte)SystemServicesCommand.GetTargetParams, strings.Concat(numbers).ToArray());
            }
        }

        public static byte[] ChangeBaudReply
        {
            get { return Reply(CommandClass.SystemServices, (byte)SystemServicesCommand.ChangeBaudRate, 0x01); }
        }

        public static byte[] GetDiskUsageReply
        {
            get
            {
                return Reply(CommandClass.FileIO, (byte)FileIOCommand.GetDiskUsage, 0x00,
                    0x00, 0x00, 0x10, 0x00,     // 4096-byte clusters
                    0x00, 0x00, 0x03, 0xE8,     // 1000 clusters
                    0x00, 0x00, 0x00, 0xFA);    // 250 free
            }
        }

        public static byte[] OpenFileReply
        {
            get { return Reply(CommandClass.FileIO, (byte)FileIOCommand.OpenFileStream, 0x00); }
        }

        public static byte[] WriteFileReply
        {
            get { return Reply(CommandClass.FileIO, (byte)FileIOCommand.Write, 0x00); }
        }

        public static byte[] CloseFileReply
        {
            get { return Reply(CommandClass.FileIO, (byte)FileIOCommand.CloseFileStream, 0x00); }
        }

        public static byte[] CommitFileReply
        {
            get { return Reply(CommandClass.FileIO, (byte)FileIOCommand.Commit, 0x00); }
        }

        public static byte[] CalcFileCRCReply
        {
            get { return Reply(CommandClass.FileIO, (byte)FileIOCommand.GetFileCRC, 0x00, 0x00, 0x00); }
        }

        // The S200 units: the NewSkyNode is serial 2001, hardware S200-012, firmware 2.1.0; the PTT
        // unit is serial 3001, hardware S200-012P, firmware 2.2.0; both speak protocol 0x0105.
        public static byte[] GetNewSkyNodeDeviceInfoReply
        {
            get { return DeviceInfo(2001, "S200-012", "2.1.0"); }
        }

        public static byte[] GetPTTSkyNodeDeviceInfoReply
        {
            get { return DeviceInfo(3001, "S200-012P", "2.2.0"); }
        }

        /// <summary>
        /// System information (RequestSystemInformationResponse): serial 2001, model byte 0x26
        /// (S200-012), firmware S210/S211/S212, IMEI 300123456789012, modem firmware 7.
        /// </summary>
        public static byte[] GetNewSkyNodeInfoReply
        {
            get
            {
                return Reply(CommandClass.RCPCommand, (byte)RCPCommand.GetProductInfo, 0x07, 0xD1, 0x26,
                    0x00, 0xD2, 0x00, 0xD3, 0x00, 0xD4,
                    0x01, 0x2C, 0x04, 0xD2, 0x16, 0x2E, 0x23, 0x34,
                    0x00, 0x07);
            }
        }

        /// <summary>
        /// Normal mode, valid GPS fix, volume 5 and 3 bars, registered, POTS idle, empty buffers,
        /// DIN1 high.
        /// </summary>
        public static byte[] SystemStatusReply
        {
            get { return Reply(CommandClass.RCPCommand, (byte)RCPCommand.GetSystemStatus, 0x00, 0x02, 0x53, 0x02, 0x00, 0x01, 0x00, 0x00, 0x02); }
        }

        /// <summary>
        /// Valid fix near 45N 90W, then the time stamp of 10 June 2024.
        /// </summary>
        public static byte[] GpsDataReply
        {
            get
            {
                return Reply(CommandClass.RCPCommand, (byte)RCPCommand.GetGPS, 0x01,
                    0x40, 0x00, 0x00, 0xC0, 0x00, 0x00, 0x10, 0x00, 0x00, 0x00, 0x00, 0x03,
                    0x60, 0x94, 0x00, 0x00);
            }
        }

        // PTT replies; PTTSkyNodeTestStream fills in the status, group and name bytes.
        public static byte[] PTTGetDeviceMode { get { return PTT(PTTCommand.GetDeviceMode, 1); } }
        public static byte[] PTTSetDeviceMode { get { return PTT(PTTCommand.SetDeviceMode, 0); } }
        /// <summary>Group number, 14-byte name, two flag bytes, talk time, priority.</summary>
        public static byte[] PTTGetGroupStatus { get { return PTT(PTTCommand.GetTalkGroupStatus, 19); } }
        public static byte[] PTTRequestTalkGroupFloor { get { return PTT(PTTCommand.RequestTalkGroupFloor, 1); } }
        public static byte[] PTTReleaseTalkGroupFloor { get { return PTT(PTTCommand.ReleaseTalkGroupFloor, 0); } }
        public static byte[] PTTTalkGroupListen { get { return PTT(PTTCommand.TalkGroupListen, 1); } }
        public static byte[] PTTEnableTalkTrigger { get { return PTT(PTTCommand.EnableTalkTrigger, 0); } }
        /// <summary>A 14-byte name field.</summary>
        public static byte[] PTTGetTransceiverName { get { return PTT(PTTCommand.GetTransceiverName, 14); } }

        /// <summary>
        /// Eight bytes; DeviceTestStream.buildNAK fills in class, code, reason and CRC.
        /// </summary>
        public static byte[] NAK
        {
            get { return Frame(MessageType.Nak, 0, 0, new byte[] { (byte)DeviceConstants.NAKReasonCode.MessageUnrecognized }); }
        }

        private static byte[] DeviceInfo(int serial, string part, string firmware)
        {
            byte[] numbers = { (byte)(serial >> 24), (byte)(serial >> 16), (byte)(serial >> 8), (byte)serial, 0x01, 0x05 };
            return Reply(CommandClass.RCPCommand, (byte)RCPCommand.GetDeviceInfo, numbers.Concat(Encoding.ASCII.GetBytes(part + "\0" + firmware + "\0")).ToArray());
        }

        private static byte[] PTT(PTTCommand code, int payloadLength)
        {
            return Reply(CommandClass.RadioControl, (byte)code, new byte[payloadLength]);
        }

        private static byte[] Reply(CommandClass commandClass, byte code, params byte[] payload)
        {
            return Frame(MessageType.Ack, (byte)commandClass, code, payload);
        }

        private static byte[] Frame(MessageType type, byte commandClass, byte code, byte[] payload)
        {
            List<byte> frame = new List<byte> { (byte)type, commandClass, code, (byte)(payload.Length >> 8), (byte)payload.Length };
            frame.AddRange(payload);
            int crc = Util.getCrc(frame, 0, frame.Count);
            frame.Add((byte)(crc >> 8));
            frame.Add((byte)crc);
            return frame.ToArray();
        }
    }
}
