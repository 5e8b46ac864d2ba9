using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.ObdeNo
{
    /// <summary>
    /// Tells an ObdeNo to power down (0xC0/0x09).
    /// </summary>
    public class PowerDownCommand : Command
    {
        public PowerDownCommand()
        {
            byte[] bytes = StartMsg(DeviceConstants.SYSTEM_COMMAND, DeviceConstants.SC_POWER_DOWN, DeviceConstants.HEADER_LENGTH + DeviceConstants.CRC_LENGTH);
            this.Bytes = FinishMsg(bytes);
        }
    }
}
