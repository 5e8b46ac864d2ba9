/*
 * Builds an eight-byte PTT group status request with the group number at index 5, one byte longer
 * than the seven-byte commands that carry no payload.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    internal class RequestPTTGroupStatusCommand : Command
    {
        public RequestPTTGroupStatusCommand(byte groupNumber)
        {
            byte typeByte = DeviceConstants.PTT_COMMAND;
            byte codeByte = DeviceConstants.PTT_GROUP_STATUS;
            int bufferSize = 8;

            byte[] bytes = StartMsg(typeByte, codeByte, bufferSize, DeviceConstants.SKYNODE_ATTN);
            bytes[5] = groupNumber;

            FinishMsg(bytes);
            Bytes = bytes;
        }
    }
}
