/*
 * Builds the file command asking the device for the CRC of a named file in one of its directories.
 */
using System.IO;
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.LFA
{
    internal class CalcFileCRCCommand : Command
    {
        public CalcFileCRCCommand(DeviceConstants.Directory dir, string filename)
        {
            byte major = DeviceConstants.FILE_COMMAND;
            byte minor = DeviceConstants.FC_REQ_CRC;
            // A directory byte, the name and room for its terminator; for "a.txt" this is 7 + 5 +
            // 1 + 1 = 14.
            int length = 2 + 1 + 2 + 2 + filename.Length + 1 + 1;

	        byte[] commandMsgBytes = StartMsg(major, minor, length);

            commandMsgBytes[5] = (byte) dir;
            AddNullTerminatedString(commandMsgBytes, 6, filename);

	        FinishMsg(commandMsgBytes);
            
            this.Bytes = commandMsgBytes;
    		}
   	}
}
