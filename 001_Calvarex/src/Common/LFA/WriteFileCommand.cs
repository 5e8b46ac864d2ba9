using Calvarex.Common.DeviceAPI;
using System;

namespace Calvarex.Common.LFA
{
    class WriteFileCommand : Command
    {

        public WriteFileCommand(byte[] payload)
        {
            const byte CMD_CLASS = DeviceConstants.FILE_COMMAND;
            const byte CMD_SUBCLASS = DeviceConstants.FC_WRITE_FILE;
            //Start with the header/footer, plus the cmd class, cmd subclass, and parameters (2 bytes size + payload length)
            int cmdLength = 7 + payload.Length + 2;
            byte[] header = StartMsg(CMD_CLASS, CMD_SUBCLASS, cmdLength);
            // The payload length is written big-endian; 300 bytes becomes 01 2C.
            header[5] = (byte)(payload.Length >> 8);
            header[6] = (byte)(payload.Length);
            Array.Copy(payload, 0, header, 7, payload.Length);
            FinishMsg(header);
            this.Bytes = header;
        }
    }
}
