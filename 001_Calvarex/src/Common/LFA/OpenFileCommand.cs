/*
 * Builds the device request that opens a file for reading or writing, identified either by
 * filename or by phonebook number. Both forms put the directory in byte 5, the open mode in byte 6
 * and the start position in bytes 7 to 10, most significant byte first, before FinishMsg completes
 * the frame.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.LFA
{
    class OpenFileCommand : Command
    {
        public enum OpenAttribute
        {
            OPEN_READ_EXISTING = 0x01,
            OPEN_READ_ALWAYS = 0x11,
            CREATE_READ_NEW = 0x05,
            CREATE_READ_ALWAYS = 0x09,
            OPEN_WRITE_EXISTING = 0x02,
            OPEN_WRITE_ALWAYS = 0x12,
            CREATE_WRITE_NEW = 0x06,
            CREATE_WRITE_ALWAYS = 0x0A,
        }

        public OpenFileCommand(DeviceConstants.Directory dir, OpenAttribute attribute, int filePosition, string filename)
        {
            const byte CMD_CLASS = DeviceConstants.FILE_COMMAND;
            const byte CMD_SUBCLASS = DeviceConstants.FC_OPEN_FILE;
            //Start with the header/footer, plus the cmd class, cmd subclass, and parameters < dir, attribute, filePosition, filename, nullterm >
            int cmdLength = 7 + filename.Length + 1 + 1 + 4 + 1;
            // For a 12-character name, the length is 7 + 12 + 1 + 1 + 4 + 1 = 26 bytes.
            byte[] header = StartMsg(CMD_CLASS, CMD_SUBCLASS, cmdLength);
            header[5] = (byte)dir;
            header[6] = (byte)attribute;
            // A position of 1504 (0x5E0) is sent as the bytes 00 00 05 E0.
            header[7] = (byte)(filePosition >> 24);
            header[8] = (byte)(filePosition >> 16);
            header[9] = (byte)(filePosition >> 8);
            header[10] = (byte)(filePosition);
            AddNullTerminatedString(header, 11, filename);
            FinishMsg(header);
            this.Bytes = header;
        }

        public OpenFileCommand(DeviceConstants.Directory dir, OpenAttribute attribute, int filePosition, int phonebook)
        {
            const byte CMD_CLASS = DeviceConstants.FILE_COMMAND;
            const byte CMD_SUBCLASS = DeviceConstants.FC_OPEN_FILE;
            int cmdLength = 14;
            byte[] header = StartMsg(CMD_CLASS, CMD_SUBCLASS, cmdLength);
            // The phonebook number is OR-ed into the directory byte instead of being sent as a
            // name. Byte 11 holds a single zero where a filename would otherwise start.
            header[5] = (byte)((int)dir | phonebook);
            header[6] = (byte)attribute;
            header[7] = (byte)(filePosition >> 24);
            header[8] = (byte)(filePosition >> 16);
            header[9] = (byte)(filePosition >> 8);
            header[10] = (byte)(filePosition);
            header[11] = (byte)(0);
            FinishMsg(header);
            this.Bytes = header;
        }
    }
}
