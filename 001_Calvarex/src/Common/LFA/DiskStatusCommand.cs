using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.LFA
{
    class DiskStatusCommand : Command
    {

        public DiskStatusCommand()
        {
            // Unlike the other commands, these are locals rather than const; the bytes they hold
            // are the same either way.
            byte CMD_CLASS = 0xCD;
            byte CMD_SUBCLASS = 0x07;
            //Start with the header/footer + cmd class + subclass
            int cmdLength = 7;
            byte[] header = StartMsg(CMD_CLASS, CMD_SUBCLASS, cmdLength);
            FinishMsg(header);
            this.Bytes = header;
        }
    }
}
