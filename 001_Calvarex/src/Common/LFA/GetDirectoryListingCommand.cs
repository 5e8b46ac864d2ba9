using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.LFA
{
    class GetDirectoryListingCommand : Command
    {
        public GetDirectoryListingCommand(DeviceConstants.Directory dir)
        {
            const byte CMD_CLASS = DeviceConstants.FILE_COMMAND;
            const byte CMD_SUBCLASS = DeviceConstants.FC_GET_DIR;
            //Start with the header/footer, plus the cmd class, cmd subclass, and parameters (directory, reserved bytes)
            int cmdLength = 8;
            byte[] header = StartMsg(CMD_CLASS, CMD_SUBCLASS, cmdLength);
            header[5] = (byte)dir;
            FinishMsg(header);
            this.Bytes = header;
        }
    }
}
