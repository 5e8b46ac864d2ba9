/*
 * Mocks a SkyNode device by mapping RCP requests and the system reset command to canned frames
 * from TestDeviceReplies, and answers everything else with a NAK. Framing and queuing come from
 * DeviceTestStream.
 */
using System.Collections.Generic;
using System.Linq;

using Calvarex.Common.DeviceAPI;
using Calvarex.Common.SkyNode;
using Calvarex.Common.Utilities;


namespace Calvarex.Common.Testing
{
    public class NewSkyNodeTestStream : DeviceTestStream
    {
        private const int BUFFER_SIZE = 1024;

        public DeviceConstants.USBSpeed streamSpeed;

        public NewSkyNodeTestStream()
        {
            // The base class relies on these being created here.
            commandQueue = new Queue<byte[]>();
            replyQueue = new Queue<byte[]>();
            inputBuffer = new List<byte>();
            this.SetDescription(DeviceConstants.ConnectionMethod.USB, "Test stream - NewSkyNode mock", "mock newskynode");
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return base.Read(buffer, offset, count);
        }

        /// <summary>
        /// command[1] is the class and command[2] is the command; a class match with an unlisted
        /// command falls through to the reset check and then to the NAK.
        /// </summary>
        protected override byte[] selectReply(byte[] command)
        {
            if (command[1] == (byte)CommandClass.RCPCommand)
            {
                switch ((RCPCommand)command[2])
                {
                    case RCPCommand.GetProtocolVersion:
                        // ToArray works on a copy, so the shared template keeps its bytes; bytes
                        // 5-6 are overwritten with 00 05 and the CRC is recomputed because the
                        // content changed.
                        byte[] repply = TestDeviceReplies.ProtocolVersionReply.ToArray();
                        repply[5] = 0x00;
                        repply[6] = 0x05;
                        return AddCRC(repply);
                    case RCPCommand.GetProductInfo:
                        return TestDeviceReplies.GetNewSkyNodeInfoReply;
                    case RCPCommand.GetSystemStatus:
                        return TestDeviceReplies.SystemStatusReply;
                    case RCPCommand.GetGPS:
                        return TestDeviceReplies.GpsDataReply;
                    case RCPCommand.GetDeviceInfo:
                        return TestDeviceReplies.GetNewSkyNodeDeviceInfoReply;
                    case RCPCommand.GetVersionInfo:
                        return TestDeviceReplies.ProtocolVersionReply;
                }
            }

            if ((command[1] == (byte)CommandClass.SystemServices) && (command[2] == (byte)SystemServicesCommand.Reset))
                return TestDeviceReplies.SystemResetReply;

            return buildNAK(command);
        }

        /// <summary>
        /// Same computation as AddLength: total length minus seven, stored big-endian at bytes 3-4.
        /// </summary>
        private void fillLength(byte[] reply)
        {
            // fill message length
            int messageLength = reply.Length - 5 - 2;
            reply[3] = (byte)(messageLength >> 8);
            reply[4] = (byte)(messageLength);
        }
    }
}
