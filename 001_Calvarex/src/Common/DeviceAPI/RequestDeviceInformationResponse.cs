namespace Calvarex.Common.DeviceAPI
{
    /// <summary>
    /// Payload: serial (4 bytes), protocol version (2 bytes), then the part number and the firmware version as zero-terminated strings.
    /// </summary>
    public class RequestDeviceInformationResponse : Response
    {
        public RequestDeviceInformationResponse(byte[] bytes) : base(bytes)
        {
            Serial = (int)ReadNumber(0, 4);
            ProtocolVersion = (ushort)ReadNumber(4, 2);
            int offset = 6;
            PartNumberString = ReadString(ref offset);
            FirmwareVersion = ReadString(ref offset);
        }

        public int Serial { get; private set; }
        public ushort ProtocolVersion { get; private set; }
        public string PartNumberString { get; private set; }
        public string FirmwareVersion { get; private set; }
    }
}
