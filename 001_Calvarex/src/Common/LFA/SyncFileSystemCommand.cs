using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.LFA
{
    class SyncFileSystemCommand : Command
    {

        public SyncFileSystemCommand()
        {
            byte CMD_CLASS = 0xCD;
            byte CMD_SUBCLASS = 0x08;
            //Start with the header/footer +cmd class + subclass
            int cmdLength = 7;
            byte[] header = StartMsg(CMD_CLASS, CMD_SUBCLASS, cmdLength);
            FinishMsg(header);
            this.Bytes = header;
        }
    }
}
