/*
 * Builds the device request that deletes one file. The directory goes in byte 5 and the
 * null-terminated filename starts at byte 6, then FinishMsg completes the frame.
 */
using Calvarex.Common.DeviceAPI;
using System;

namespace Calvarex.Common.LFA
{
    class DeleteFileCommand : Command
    {

        public DeleteFileCommand(DeviceConstants.Directory dir, string filename)
        {
            const byte CMD_CLASS = DeviceConstants.FILE_COMMAND;
            const byte CMD_SUBCLASS = DeviceConstants.FC_DELETE_FILE;
            //Start with the header/footer, plus the cmd class, cmd subclass, dir, filename and null terminator
            int cmdLength = 7 + filename.Length + 1 + 1;
            // A 12-character name gives a length of 7 + 12 + 1 + 1 = 21 bytes.
            byte[] header = StartMsg(CMD_CLASS, CMD_SUBCLASS, cmdLength, DeviceConstants.ATTN);
            // Any directory other than Log throws, so no command bytes are ever assigned for it.
            if (dir != DeviceConstants.Directory.Log)
            {
                throw new Exception("Only Log files can be deleted.");
            }
            header[5] = (byte)dir;
            AddNullTerminatedString(header, 6, filename);
            FinishMsg(header);
            this.Bytes = header;
        }
    }
}
