namespace Calvarex.Common.DeviceAPI
{
    /// <summary>
    /// Restarts the device (0xC0/0x01). ObdeNo units take the ATTN start byte, the SkyNode families SKYNODE_ATTN.
    /// </summary>
    public class SystemResetCommand : Command
    {
        public SystemResetCommand(DeviceConstants.DeviceType deviceType)
        {
            byte[] bytes = StartMsg(DeviceConstants.SHARED_COMMAND_HEXC0, DeviceConstants.SHC_REBOOT, DeviceConstants.HEADER_LENGTH + DeviceConstants.CRC_LENGTH,
                deviceType == DeviceConstants.DeviceType.ObdeNo ? DeviceConstants.ATTN : DeviceConstants.SKYNODE_ATTN);
            this.Bytes = FinishMsg(bytes);
        }
    }
}
