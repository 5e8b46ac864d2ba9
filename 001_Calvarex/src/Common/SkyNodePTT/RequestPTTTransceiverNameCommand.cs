using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    /// <summary>
    /// Transceiver name query with code 0x09. It has no parameters, which gives a 7-byte message.
    /// </summary>
    internal class RequestPTTTransceiverNameCommand : Command
    {
        public RequestPTTTransceiverNameCommand()
        {
            byte typeByte = 0x68;
            byte codeByte = 0x09;
            int bufferSize = 7;

            byte[] bytes = StartMsg(typeByte, codeByte, bufferSize, 7);
            FinishMsg(bytes);
            Bytes = bytes;
        }
    }
}
