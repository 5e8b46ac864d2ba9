/*
 * Builds a seven-byte PTT registration force message with no payload: StartMsg lays out the type,
 * code and attention value, and FinishMsg completes it.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    internal class RequestPTTRegistrationForceCommand : Command
    {
        public RequestPTTRegistrationForceCommand()
        {
            byte typeByte = DeviceConstants.PTT_COMMAND;
            byte codeByte = DeviceConstants.PTT_REGISTRATION_FORCE;
            int bufferSize = 7;

            byte[] bytes = StartMsg(typeByte, codeByte, bufferSize, DeviceConstants.SKYNODE_ATTN);

            FinishMsg(bytes);
            Bytes = bytes;
        }
    }
}
