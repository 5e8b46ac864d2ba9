/*
 * Builds the file command that closes a file; it has no payload, so the message is just the 7-byte
 * base length.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.LFA
{
	internal class CloseFileCommand : Command
	{
		public CloseFileCommand()
		{
			byte major = DeviceConstants.FILE_COMMAND;
			byte minor = DeviceConstants.FC_CLOSE_FILE;
			int length = 2 + 1 + 2 + 2;

	        byte[] commandMsgBytes = StartMsg(major, minor, length);

	        FinishMsg(commandMsgBytes);
            
	        this.Bytes = commandMsgBytes;
    		}
   	}
}
