using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    /// <summary>
    /// Floor request with code 0x03. The group number sits at offset 5, which gives an 8-byte
    /// message.
    /// </summary>
    internal class RequestPTTRequestTalkGroupFloorCommand : Command
    {
        public RequestPTTRequestTalkGroupFloorCommand(byte groupNumber)
        {
            byte typeByte = 0x68;
            byte codeByte = 0x03;
            int bufferSize = 8;

            byte[] bytes = StartMsg(typeByte, codeByte, bufferSize, 7);
            bytes[5] = groupNumber;

            FinishMsg(bytes);
            Bytes = bytes;
        }
    }
}
