using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    /// <summary>
    /// Scan stop with code 0x0F. It has no parameters, which gives a 7-byte message.
    /// </summary>
    internal class RequestPTTScanningStopCommand : Command
    {
        public RequestPTTScanningStopCommand()
        {
            byte typeByte = 0x68;
            byte codeByte = 0x0F;
            int bufferSize = 7;

            byte[] bytes = StartMsg(typeByte, codeByte, bufferSize, 7);

            FinishMsg(bytes);
            Bytes = bytes;
        }
    }
}
