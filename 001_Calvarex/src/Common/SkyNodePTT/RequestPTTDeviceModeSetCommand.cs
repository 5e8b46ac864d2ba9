/*
 * Builds an eight-byte PTT device mode set message; the requested mode's numeric value is written
 * at index 5 before FinishMsg completes the buffer.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    internal class RequestPTTDeviceModeSetCommand : Command
    {
        public RequestPTTDeviceModeSetCommand(PTTDeviceMode newMode)
        {
            byte typeByte = DeviceConstants.PTT_COMMAND;
            byte codeByte = DeviceConstants.PTT_DEVICE_MODE_SET;
            int bufferSize = 8;
            byte[] bytes = StartMsg(typeByte, codeByte, bufferSize, DeviceConstants.SKYNODE_ATTN);
            bytes[5] = (byte)newMode;
            FinishMsg(bytes);
            Bytes = bytes;
        }
    }
}
