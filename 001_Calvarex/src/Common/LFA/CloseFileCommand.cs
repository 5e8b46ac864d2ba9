using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.LFA
{
	internal class CloseFileCommand : Command
	{
		public CloseFileCommand()
		{
			byte major = 0xCD;
			byte minor = 0x04;
			// Header and checksum only; this command carries no payload.
			int length = 2 + 1 + 2 + 2;

	        byte[] commandMsgBytes = StartMsg(major, minor, length);

	        FinishMsg(commandMsgBytes);
            
	        this.Bytes = commandMsgBytes;
    		}
   	}
}
