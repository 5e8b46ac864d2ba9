/*
 * Builds the phonebook request for a node's type and element count, sending the 16-bit node
 * identifier big-endian at indexes 5 and 6.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.NewSkyNode
{
    internal class RequestPhonebookDirectoryInfoCommand : Command
    {
        public RequestPhonebookDirectoryInfoCommand(ushort identifier)
        {
            byte major = DeviceConstants.PB_COMMAND; // V
            byte minor = DeviceConstants.PB_DIRECTORY_INFO_GET;
            int length  = 2 + 1 + 2 + 2 + 2; // 9

            byte[] commandMsgBytes = StartMsg(major, minor, length, DeviceConstants.SKYNODE_ATTN);

            // For example, identifier 0x0102 is sent as 0x01 then 0x02.
            commandMsgBytes[5] = (byte)(identifier >> 8);
            commandMsgBytes[6] = (byte)(identifier     );
    
            FinishMsg(commandMsgBytes);
            
            this.Bytes = commandMsgBytes;
        }
   	}
}
