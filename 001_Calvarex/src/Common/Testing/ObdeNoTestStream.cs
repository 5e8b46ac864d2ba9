/*
 * Mocks an ObdeNo device that answers protocol-version, system-service and file-I/O requests with
 * canned frames and NAKs the rest. It starts outside API mode, where Read and Write throw
 * TimeoutException. A single WriteByte of 27 switches API mode on for the life of the stream,
 * after which the base framing and reply logic apply.
 */
using System;
using System.Collections.Generic;

using Calvarex.Common.DeviceAPI;
using Calvarex.Common.SkyNode;
using Calvarex.Common.Utilities;


namespace Calvarex.Common.Testing
{
    /**************************************************************************
	* Testing Class for ObdeNo Sessions
	***************************************************************************/
    public class ObdeNoTestStream : DeviceTestStream
    {
        private const int BUFFER_SIZE = 1024;

        /// <summary>
        /// Stays false until WriteByte receives 27; nothing sets it back.
        /// </summary>
        private bool    apiMode;

        public DeviceConstants.USBSpeed streamSpeed;

        public ObdeNoTestStream()
        {
            commandQueue = new Queue<byte[]>();
            replyQueue = new Queue<byte[]>();
            inputBuffer = new List<byte>();
            this.SetDescription(DeviceConstants.ConnectionMethod.USB, "Test stream - ObdeNo mock", "mock obdeno");
        }

        /// <summary>
        /// Throwing a timeout makes the mock act like a device that stays silent until it is put in
        /// API mode.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!apiMode)
                throw new System.TimeoutException("Not in API mode");

            return base.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!apiMode)
                throw new System.TimeoutException("Not in API mode");

            base.Write(buffer, offset, count);
        }

        /// <summary>
        /// Only used to enter API mode: the byte is not buffered, queued or answered, and any other
        /// value is ignored.
        /// </summary>
        public override void WriteByte(byte value)
        {
            if (value == 27)
                apiMode = true;
        }

        /// <summary>
        /// File-I/O replies are fixed frames, so a Write or Open gets the same answer whatever the
        /// request contains; unmatched requests get a NAK built from the request's class and
        /// command.
        /// </summary>
        protected override byte[] selectReply(byte[] command)
        {
            if ((command[1] == (byte)CommandClass.RCPCommand) && (command[2] == (byte)RCPCommand.GetProtocolVersion))
                return TestDeviceReplies.ProtocolVersionReply;

            if (command[1] == (byte)CommandClass.SystemServices)
            {
                switch ((SystemServicesCommand)command[2])
                {
                    case SystemServicesCommand.GetTargetParams: return TestDeviceReplies.GetTargetParamsReply;
                    case SystemServicesCommand.ChangeBaudRate: return TestDeviceReplies.ChangeBaudReply;
                    case SystemServicesCommand.Reset: return TestDeviceReplies.SystemResetReply;
                }
            }

            if (command[1] == (byte)CommandClass.FileIO)
            {
                switch ((FileIOCommand)command[2])
                {
                    case FileIOCommand.GetDiskUsage: return TestDeviceReplies.GetDiskUsageReply;
                    case FileIOCommand.OpenFileStream: return TestDeviceReplies.OpenFileReply;
                    case FileIOCommand.Write: return TestDeviceReplies.WriteFileReply;
                    case FileIOCommand.CloseFileStream: return TestDeviceReplies.CloseFileReply;
                    case FileIOCommand.Commit: return TestDeviceReplies.CommitFileReply;
                    case FileIOCommand.GetFileCRC: return TestDeviceReplies.CalcFileCRCReply;
                }
            }

            return buildNAK(command);
        }
    }
}
