/*
 * Builds the fixed seven-byte filesystem sync request. GetReadoutConversation reads a filename and
 * size from its reply to choose the file to download.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.LFA
{
    class SyncFileSystemCommand : Command
    {

        public SyncFileSystemCommand()
        {
            byte CMD_CLASS = DeviceConstants.FILE_COMMAND;
            byte CMD_SUBCLASS = DeviceConstants.FC_SYNC;
            //Start with the header/footer +cmd class + subclass
            int cmdLength = 7;
            byte[] header = StartMsg(CMD_CLASS, CMD_SUBCLASS, cmdLength);
            FinishMsg(header);
            this.Bytes = header;
        }
    }
}
