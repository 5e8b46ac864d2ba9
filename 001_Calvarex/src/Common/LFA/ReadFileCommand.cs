using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;

namespace Calvarex.Common.LFA
{
    class ReadFileCommand : Command
    {
        public ReadFileCommand(uint readSize)
        {
            const byte CMD_CLASS = DeviceConstants.FILE_COMMAND;
            const byte CMD_SUBCLASS = DeviceConstants.FC_READ_FILE;
            //Start with the header/footer, plus the cmd class, cmd subclass, and parameters < read size(4 bytes)>
            int cmdLength = 7 + 4;
            byte[] header = StartMsg(CMD_CLASS, CMD_SUBCLASS, cmdLength);
            // The size is written big-endian; 51200 (0xC800) becomes 00 00 C8 00.
            header[5] = (byte)(readSize >> 24);
            header[6] = (byte)(readSize >> 16);
            header[7] = (byte)(readSize >> 8);
            header[8] = (byte)(readSize);
            FinishMsg(header);
            this.Bytes = header;
        }
    }
}
