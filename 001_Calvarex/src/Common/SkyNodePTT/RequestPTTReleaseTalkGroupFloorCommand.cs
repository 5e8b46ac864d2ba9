/*
 * Builds an eight-byte PTT message that releases the talk group floor, with the group number
 * written at index 5.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    internal class RequestPTTReleaseTalkGroupFloorCommand : Command
    {
        public RequestPTTReleaseTalkGroupFloorCommand(byte groupNumber)
        {
            byte typeByte = DeviceConstants.PTT_COMMAND;
            byte codeByte = DeviceConstants.PTT_RELEASE_TALK_GROUP_FLOOR;
            int bufferSize = 8;

            byte[] bytes = StartMsg(typeByte, codeByte, bufferSize, DeviceConstants.SKYNODE_ATTN);
            bytes[5] = groupNumber;

            FinishMsg(bytes);
            Bytes = bytes;
        }
    }
}
