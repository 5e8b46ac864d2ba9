/*
 * Builds a seven-byte PTT scanning stop message with no payload; StartMsg lays out the header and
 * FinishMsg completes it.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    internal class RequestPTTScanningStopCommand : Command
    {
        public RequestPTTScanningStopCommand()
        {
            byte typeByte = DeviceConstants.PTT_COMMAND;
            byte codeByte = DeviceConstants.PTT_SCANNING_STOP;
            int bufferSize = 7;

            byte[] bytes = StartMsg(typeByte, codeByte, bufferSize, DeviceConstants.SKYNODE_ATTN);

            FinishMsg(bytes);
            Bytes = bytes;
        }
    }
}
