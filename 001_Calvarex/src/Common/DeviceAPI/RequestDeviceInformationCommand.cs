namespace Calvarex.Common.DeviceAPI
{
    /// <summary>
    /// Asks for serial, part number, protocol and firmware version (0x20/0x17).
    /// </summary>
    public class RequestDeviceInformationCommand : Command
    {
        public RequestDeviceInformationCommand()
        {
            byte[] bytes = StartMsg(DeviceConstants.SHARED_COMMAND_HEX20, DeviceConstants.SH2_REQUEST_DEVICE_INFO, DeviceConstants.HEADER_LENGTH + DeviceConstants.CRC_LENGTH);
            this.Bytes = FinishMsg(bytes);
        }
    }
}
