using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    /// <summary>
    /// Forced registration with code 0x0D. It has no parameters, which gives a 7-byte message.
    /// </summary>
    internal class RequestPTTRegistrationForceCommand : Command
    {
        public RequestPTTRegistrationForceCommand()
        {
            byte typeByte = 0x68;
            byte codeByte = 0x0D;
            int bufferSize = 7;

            byte[] bytes = StartMsg(typeByte, codeByte, bufferSize, 7);

            FinishMsg(bytes);
            Bytes = bytes;
        }
    }
}
