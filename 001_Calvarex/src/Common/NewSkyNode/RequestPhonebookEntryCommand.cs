/*
 * Builds the phonebook request for one element of a node: the 16-bit identifier big-endian at
 * indexes 5 and 6, then the element index at 7.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.NewSkyNode
{
    internal class RequestPhonebookEntryCommand : Command
    {
        public RequestPhonebookEntryCommand(ushort identifier, byte index)
        {
            byte major = DeviceConstants.PB_COMMAND; // V
            byte minor = DeviceConstants.PB_DIRECTORY_ENTRY_GET;
            int length  = 2 + 1 + 2 + 2 + 2 + 1; // 10

            byte[] commandMsgBytes = StartMsg(major, minor, length, DeviceConstants.SKYNODE_ATTN);

            commandMsgBytes[5] = (byte)(identifier >> 8);
            commandMsgBytes[6] = (byte)(identifier     );

	    // For example, identifier 0x1234 with element 3 gives bytes 0x12, 0x34, 0x03.
	    commandMsgBytes[7] = index;

            FinishMsg(commandMsgBytes);
            
            this.Bytes = commandMsgBytes;
        }
   	}
}
