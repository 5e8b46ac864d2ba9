/*
 * Builds a seven-byte PTT transceiver name query with no payload; StartMsg lays out the header and
 * FinishMsg completes it.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    internal class RequestPTTTransceiverNameCommand : Command
    {
        public RequestPTTTransceiverNameCommand()
        {
            byte typeByte = DeviceConstants.PTT_COMMAND;
            byte codeByte = DeviceConstants.PTT_TRANSCEIVER_NAME;
            int bufferSize = 7;

            byte[] bytes = StartMsg(typeByte, codeByte, bufferSize, DeviceConstants.SKYNODE_ATTN);
            FinishMsg(bytes);
            Bytes = bytes;
        }
    }
}
