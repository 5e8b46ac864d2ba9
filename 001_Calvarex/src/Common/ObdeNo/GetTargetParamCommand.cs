using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.ObdeNo
{
    /// <summary>
    /// Asks an ObdeNo for its identity (0xC0/0x00).
    /// </summary>
    public class GetTargetParamCommand : Command
    {
        public GetTargetParamCommand()
        {
            byte[] bytes = StartMsg(DeviceConstants.SYSTEM_COMMAND, DeviceConstants.SC_GET_TARGET_PARAM, DeviceConstants.HEADER_LENGTH + DeviceConstants.CRC_LENGTH);
            this.Bytes = FinishMsg(bytes);
        }
    }
}
