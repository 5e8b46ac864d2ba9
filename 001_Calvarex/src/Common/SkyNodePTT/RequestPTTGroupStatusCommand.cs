using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    /// <summary>
    /// Group status query with code 0x02. The group number is the one parameter, at offset 5.
    /// </summary>
    internal class RequestPTTGroupStatusCommand : Command
    {
        public RequestPTTGroupStatusCommand(byte groupNumber)
        {
            byte typeByte = 0x68;
            byte codeByte = 0x02;
            int bufferSize = 8;

            byte[] bytes = StartMsg(typeByte, codeByte, bufferSize, 7);
            bytes[5] = groupNumber;

            FinishMsg(bytes);
            Bytes = bytes;
        }
    }
}
