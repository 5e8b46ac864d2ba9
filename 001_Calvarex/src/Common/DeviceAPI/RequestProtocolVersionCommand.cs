namespace Calvarex.Common.DeviceAPI
{
    /// <summary>
    /// Asks for the protocol version (0x20/0x01). It is a query, so every device type gets the ATTN start byte.
    /// </summary>
    public class RequestProtocolVersionCommand : Command
    {
        public RequestProtocolVersionCommand(DeviceConstants.DeviceType deviceType)
        {
            byte[] bytes = StartMsg(DeviceConstants.SHARED_COMMAND_HEX20, DeviceConstants.SH2_REQUEST_PROTOCOL_VERSION, DeviceConstants.HEADER_LENGTH + DeviceConstants.CRC_LENGTH);
            this.Bytes = FinishMsg(bytes);
        }
    }
}
