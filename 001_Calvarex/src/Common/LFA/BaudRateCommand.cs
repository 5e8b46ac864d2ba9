/*
 * Builds the system command that sets the link speed, with one payload byte at index 5 choosing
 * the rate.
 */
using Calvarex.Common.DeviceAPI;
using static Calvarex.Common.DeviceAPI.DeviceConstants;


namespace Calvarex.Common.LFA
{
	internal class BaudRateCommand : Command
	{
		/// <param name="speed">Baud rate to be set.</param>
		public BaudRateCommand(USBSpeed speed)
		{
			byte major = SYSTEM_COMMAND;
			byte minor = SC_BAUD_RATE;
			// The 7 bytes a command carries with no payload, as in CloseFileCommand, plus the
			// speed byte.
			int  length = 2 + 1 + 2 + 2 + 1; 	// 8

	    	byte[] commandMsgBytes = StartMsg(major, minor, length);

		switch (speed)
		{
        		case USBSpeed.High:
        			commandMsgBytes[5] = 0x01;
        			break;
        		case USBSpeed.Super:
        			commandMsgBytes[5] = 0x02;
        			break;
        		// Slow and any unlisted speed both send 0.
        		case USBSpeed.Slow:
        		default:
        			commandMsgBytes[5] = 0x00;
        		break;
		}


	        FinishMsg(commandMsgBytes);
            
	        this.Bytes = commandMsgBytes;
    		}
   	}
}
