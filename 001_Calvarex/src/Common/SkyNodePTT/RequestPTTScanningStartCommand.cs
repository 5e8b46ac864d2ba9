/*
 * Builds a nine-byte scanning start message carrying the 16-bit group mask big-endian at indexes 5
 * and 6; a mask of 0x0105 is sent as 0x01 then 0x05.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    internal class RequestPTTScanningStartCommand : Command
    {
        public RequestPTTScanningStartCommand(ushort groupMask)
        {
            byte typeByte = DeviceConstants.PTT_COMMAND;
            byte codeByte = DeviceConstants.PTT_SCANNING_START;
            int bufferSize = 9;

            byte[] bytes = StartMsg(typeByte, codeByte, bufferSize, DeviceConstants.SKYNODE_ATTN);
            bytes[5] = (byte)(groupMask >> 8);
            bytes[6] = (byte)(groupMask & (byte)0xFF);

            FinishMsg(bytes);
            Bytes = bytes;
        }
    }
}
