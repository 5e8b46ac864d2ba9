/*
 * Builds framed byte messages for the device's command protocol, and turns NAK codes into text.
 * StartMsg allocates the whole message and writes the header: 0x08, a group byte, the command id,
 * and the payload length as a big-endian 16-bit value. Each builder then fills the payload from
 * byte 5, and may replace the group byte 0xCD with 0xC0 for device commands. FinishMsg must come
 * last, because it computes the CRC over every byte before the final two and stores it there. Each
 * builder's total size counts the 5 header bytes, its payload and the 2 CRC bytes, so StartMsg's
 * payload length is the total minus 7.
 */
namespace Calvarex.ObdeNo.Common
{
    internal class ObdeNoCmds
    {
        public const byte HexCD = 0xCD;
        public const byte GETDIR = 0;   // file is (always) 8 dirs. Earlier versions of device software (0.8.9.11 ?) Didn't implement this command and instead sent {2 2 0}
        public const byte WRITEFILE = 1;        // unimplemented
        public const byte READFILE = 2;         // unimplemented
        public const byte OPENFILE = 3;
        public const byte CLOSEFILE = 4;        // unimplemented
        public const byte DELETEFILE = 5;       // unimplemented
        public const byte DISKSTATUS = 7;       // unimplemented
        public const byte SYNC = 8;             // unimplemented
        public const byte REQCRC = 9;           // unimplemented
        public const byte COMMIT = 10;          // unimplemented

        /// <summary>
        /// Device-command group. REBOOT, MAINTMODE and PARAM reuse the ids of WRITEFILE, READFILE
        /// and GETDIR, and only byte 1 tells them apart.
        /// </summary>
        public const byte HexC0 = 0xC0;
        public const byte REBOOT = 1;
        public const byte MAINTMODE = 2;               // unimplemented
        public const byte ATTN = 8;
        public const byte KEEPALIVE = 0xCC;     // 204

        public const byte ACK = 0x6;
        public const byte NAK = 0x15;

        public enum MaintenanceModes { Query, Exit, Enter };

        /// <summary>
        /// Directory codes written at byte 5 of file commands.
        /// </summary>
        public const byte PARAM = 0;
        public const byte LOGDIR = 1;
        public const byte CONFIGDIR = 2;
        public const byte FIRMDIR = 3;

        private const byte OPENREADEXISTING = 1;
        private const byte OPENRWRITEALWAYS = 18;


        /// <summary>
        /// Build message to request contents of files described in the files.xml file.
        /// </summary>
        /// <returns></returns>
        internal static byte[] BuildGetDir()
        {
            // Eight bytes: header, one directory byte and the CRC, so the payload length is 1.
            byte[] bytes = StartMsg(GETDIR, 8);
            bytes[5] = LOGDIR;
            return FinishMsg(bytes);
        }

        internal static byte[] BuildGetFirmwareDir()
        {
            byte[] bytes = StartMsg(GETDIR, 8);
            bytes[5] = FIRMDIR;
            return FinishMsg(bytes);
        }

        internal static byte[] OpenLogFile(string filename, int position)
        {
            // The size counts the header (5), directory, mode and a 4-byte position (up to 11),
            // then the name, its zero terminator and the CRC. An 8-character name gives 22 bytes
            // with payload length 15. The position is big-endian, so 70000 is sent as 00 01 11 70.
            byte[] msg = StartMsg(OPENFILE, 13 + filename.Length + 1);
            msg[5] = LOGDIR;
            msg[6] = OPENREADEXISTING;
            msg[7] = (byte)(position >> 24);
            msg[8] = (byte)(position >> 16);
            msg[9] = (byte)(position >> 8);
            msg[10] = (byte)(position >> 0);
            AddString(msg, 11, filename);
            return FinishMsg(msg);
        }

        internal static byte[] OpenFirmwareFile(string filename, int offset)
        {
            byte[] msg = StartMsg(OPENFILE, 13 + filename.Length + 1);
            msg[5] = FIRMDIR;
            msg[6] = OPENRWRITEALWAYS;
            msg[7] = (byte)(offset >> 24);
            msg[8] = (byte)(offset >> 16);
            msg[9] = (byte)(offset >> 8);
            msg[10] = (byte)(offset >> 0);
            AddString(msg, 11, filename);
            return FinishMsg(msg);
        }

        internal static byte[] OpenFirmwareFile(string filename)
        {
            return OpenFile(FIRMDIR, filename);
        }

        internal static byte[] OpenConfigFile(string filename)
        {
            return OpenFile(CONFIGDIR, filename);
        }

        internal static byte[] OpenFile(byte dir, string filename)
        {
            // Same layout as OpenLogFile, with a zero position.
            byte[] msg = StartMsg(OPENFILE, 13 + filename.Length + 1);
            msg[5] = dir;
            msg[6] = OPENRWRITEALWAYS;
            msg[7] = 0;
            msg[8] = 0;
            msg[9] = 0;
            msg[10] = 0;
            AddString(msg, 11, filename);
            return FinishMsg(msg);
        }

        internal static byte[] RequestCrc(byte dir, string filename)
        {
            // The name starts right after the directory byte at 6, followed by a zero terminator
            // and the CRC.
            byte[] bytes = StartMsg(REQCRC, 8 + filename.Length + 1);
            bytes[5] = dir;
            AddString(bytes, 6, filename);
            return FinishMsg(bytes);
        }

        internal static byte[] CommitFile(byte dir, string filename)
        {
            byte[] bytes = StartMsg(COMMIT, 8 + filename.Length + 1);
            bytes[5] = dir;
            AddString(bytes, 6, filename);
            return FinishMsg(bytes);
        }

        internal static byte[] ReadFile(int size)
        {
            // Payload is the 4-byte big-endian size at bytes 5 to 8.
            byte[] bytes = StartMsg(READFILE, 11);
            bytes[5] = (byte)(size >> 24);
            bytes[6] = (byte)(size >> 16);
            bytes[7] = (byte)(size >> 8);
            bytes[8] = (byte)(size >> 0);
            return FinishMsg(bytes);
        }

        internal static byte[] WriteFileChunk(byte[] bytes)
        {
            // Chunk length goes in bytes 5 and 6, keeping only its low 16 bits, and the data
            // follows from byte 7. The payload length is the chunk size plus 2.
            byte[] msg = StartMsg(WRITEFILE, 7 + bytes.Length + 2);
            msg[5] = (byte)(bytes.Length >> 8);
            msg[6] = (byte)(bytes.Length);
            for (int i = 0; i < bytes.Length; i++)
            {
                msg[7 + i] = bytes[i];
            }
            return FinishMsg(msg);
        }

        internal static byte[] CloseFile()
        {
            // Seven bytes means an empty payload.
            return FinishMsg(StartMsg(CLOSEFILE, 7));
        }

        /// <summary>
        /// Request a device code restart
        /// </summary>
        /// <returns></returns>
        internal static byte[] ReqReboot()
        {
            byte[] msg = StartMsg(REBOOT, 7);
            msg[1] = HexC0;
            return FinishMsg(msg);
        }

        internal static byte[] MaintenanceMode(MaintenanceModes mm, int secs)
        {
            // Mode byte (Query 0, Exit 1, Enter 2) at 5, then seconds as big-endian 16 bits at 6
            // and 7, for a payload of 3.
            byte[] bytes = StartMsg(MAINTMODE, 10);
            bytes[1] = HexC0;
            bytes[5] = (byte)mm;
            bytes[6] = (byte)(secs >> 8);
            bytes[7] = (byte)(secs);
            return FinishMsg(bytes);
        }

        internal static byte[] DeleteFile(string filename)
        {
            byte[] bytes = StartMsg(DELETEFILE, 8 + filename.Length + 1);
            bytes[5] = LOGDIR;
            AddString(bytes, 6, filename);
            return FinishMsg(bytes);
        }

        internal static byte[] Sync()
        {
            return FinishMsg(StartMsg(SYNC, 7));
        }

        internal static byte[] GetESN()
        {
            // The serial request is PARAM (0) sent under the 0xC0 group.
            byte[] msg = StartMsg(PARAM, 7);
            msg[1] = HexC0;
            return FinishMsg(msg);
        }

        internal static byte[] GetDiskStatus()
        {
            return FinishMsg(StartMsg(DISKSTATUS, 7));
        }

        static private byte[] StartMsg(byte id, int len)
        {
            byte[] bytes = new byte[len];
            bytes[0] = 0x8;
            bytes[1] = HexCD;
            bytes[2] = id;
            // Removes the 3 id bytes, 2 length bytes and 2 CRC bytes from the total. For example,
            // 22 bytes gives payload 15, written as 0x00 0x0F.
            len = len - 3 - 2 - 2;
            bytes[3] = (byte)(len >> 8);
            bytes[4] = (byte)(len);
            return bytes;
        }

        static private void AddString(byte[] bytes, int where, string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                // Casting a char to byte keeps only its low 8 bits.
                bytes[where + i] = (byte)(text[i]);
            }
            // The terminator goes just before the CRC. Callers size messages as the name's
            // position plus its length plus 1, so this is the byte right after the name.
            bytes[bytes.Length - 2 - 1] = 0;
        }

        static private byte[] FinishMsg(byte[] bytes)
        {
            // The CRC covers bytes 0 to Length - 3 and is stored high byte first.
            int crc = Util.getCrc(bytes, bytes.Length - 2);
            bytes[bytes.Length - 2] = (byte)(crc >> 8);
            bytes[bytes.Length - 1] = (byte)(crc);
            return bytes;
        }

        internal static string DecodeNak(byte b)
        {
            switch (b)
            {
                case 0x0: return "message length exceeds maximum";
                case 0x1: return "CRC of received message invalid";
                case 0x2: return "unrecognized message type";
                case 0x3: return "incomplete message";
                case 0x4: return "unknown command";
                case 0x8: return "timeout";
                // Unlisted codes are shown in hex instead of failing.
                default: return "unknown NAK code: 0x" + b.ToString("X");
            }
        }
    }
}
