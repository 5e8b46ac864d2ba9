using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    /// <summary>
    /// Talker position query with code 0x0B. It has no parameters, which gives a 7-byte message.
    /// </summary>
    internal class RequestPTTTalkerPositionCommand : Command
    {
        public RequestPTTTalkerPositionCommand()
        {
            byte typeByte = 0x68;
            byte codeByte = 0x0B;
            int bufferSize = 7;

            byte[] bytes = StartMsg(typeByte, codeByte, bufferSize, 7);

            FinishMsg(bytes);
            Bytes = bytes;
        }
    }
}
