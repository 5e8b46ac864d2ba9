using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    /// <summary>
    /// Mode query with type 0x68, code 0x01 and no parameters, which gives a 7-byte message.
    /// </summary>
    internal class RequestPTTDeviceModeGetCommand : Command
    {
        public RequestPTTDeviceModeGetCommand()
        {
            byte typeByte = 0x68;
            byte codeByte = 0x01;
            int bufferSize = 7;

            byte[] bytes = StartMsg(typeByte, codeByte, bufferSize, 7);

            FinishMsg(bytes);
            Bytes = bytes;
        }
    }
}
