/*
 * Builds an eight-byte PTT talk group listen message, with the group to listen to written at index
 * 5.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    internal class RequestPTTTalkGroupListenCommand : Command
    {
        public RequestPTTTalkGroupListenCommand(byte groupNumber)
        {
            byte typeByte = DeviceConstants.PTT_COMMAND;
            byte codeByte = DeviceConstants.PTT_TALK_GROUP_LISTEN;
            int bufferSize = 8;

            byte[] bytes = StartMsg(typeByte, codeByte, bufferSize, DeviceConstants.SKYNODE_ATTN);
            bytes[5] = groupNumber;

            FinishMsg(bytes);
            Bytes = bytes;
        }
    }
}
