/*
 * Builds the fixed seven-byte disk status request, which carries no parameters beyond the command
 * class and subclass.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.LFA
{
    class DiskStatusCommand : Command
    {

        public DiskStatusCommand()
        {
            byte CMD_CLASS = DeviceConstants.FILE_COMMAND;
            byte CMD_SUBCLASS = DeviceConstants.FC_DISK_STATUS;
            //Start with the header/footer + cmd class + subclass
            int cmdLength = 7;
            byte[] header = StartMsg(CMD_CLASS, CMD_SUBCLASS, cmdLength);
            FinishMsg(header);
            this.Bytes = header;
        }
    }
}
