/*
 * Builds the PTT device mode query: StartMsg sets up a seven-byte buffer with the PTT type, the
 * mode-get code and the SkyNode attention value, and FinishMsg completes it with no payload bytes.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    internal class RequestPTTDeviceModeGetCommand : Command
    {
        public RequestPTTDeviceModeGetCommand()
        {
            byte typeByte = DeviceConstants.PTT_COMMAND;
            byte codeByte = DeviceConstants.PTT_DEVICE_MODE_GET;
            int bufferSize = 7;

            byte[] bytes = StartMsg(typeByte, codeByte, bufferSize, DeviceConstants.SKYNODE_ATTN);

            FinishMsg(bytes);
            Bytes = bytes;
        }
    }
}
