using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    /// <summary>
    /// Mode set with code 0x00. The eighth byte, at offset 5, carries the new mode value.
    /// </summary>
    internal class RequestPTTDeviceModeSetCommand : Command
    {
        public RequestPTTDeviceModeSetCommand(PTTDeviceMode newMode)
        {
            byte typeByte = 0x68;
            byte codeByte = 0x00;
            int bufferSize = 8;
            byte[] bytes = StartMsg(typeByte, codeByte, bufferSize, 7);
            bytes[5] = (byte)newMode;
            FinishMsg(bytes);
            Bytes = bytes;
        }
    }
}
