/*
 * Builds the file command that commits a named file, laid out like the CRC request: the directory
 * at index 5 and the name from index 6.
 */
using System;
using System.IO;
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.LFA
{
    internal class CommitFileCommand : Command
    {
        public CommitFileCommand(DeviceConstants.Directory dir, string filename)
        {
            byte major = DeviceConstants.FILE_COMMAND;
            byte minor = DeviceConstants.FC_COMMIT;
            int length = 2 + 1 + 2 + 2 + filename.Length + 1 + 1;

	        byte[] commandMsgBytes = StartMsg(major, minor, length);

            // Log files are refused, and the exception leaves Bytes unset, so no commit message is
            // built.
            if (dir == DeviceConstants.Directory.Log)
            {
                throw new Exception("Log files cannot be commited.");
            }

            commandMsgBytes[5] = (byte)dir;
            AddNullTerminatedString(commandMsgBytes, 6, filename);

            FinishMsg(commandMsgBytes);
            
            this.Bytes = commandMsgBytes;
    		}
   	}
}
