using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.ObdeNo
{
    /// <summary>
    /// Asks an ObdeNo what it runs on (0xC0/0x08).
    /// </summary>
    public class GetPowerStateCommand : Command
    {
        public GetPowerStateCommand()
        {
            byte[] bytes = StartMsg(DeviceConstants.SYSTEM_COMMAND, DeviceConstants.SC_POWER_STATE, DeviceConstants.HEADER_LENGTH + DeviceConstants.CRC_LENGTH);
            this.Bytes = FinishMsg(bytes);
        }
    }
}
