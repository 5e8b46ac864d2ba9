/*
 * Builds a seven-byte PTT talker position query with no payload; StartMsg lays out the header and
 * FinishMsg completes it.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    internal class RequestPTTTalkerPositionCommand : Command
    {
        public RequestPTTTalkerPositionCommand()
        {
            byte typeByte = DeviceConstants.PTT_COMMAND;
            byte codeByte = DeviceConstants.PTT_TALKER_POSITION;
            int bufferSize = 7;

            byte[] bytes = StartMsg(typeByte, codeByte, bufferSize, DeviceConstants.SKYNODE_ATTN);

            FinishMsg(bytes);
            Bytes = bytes;
        }
    }
}
