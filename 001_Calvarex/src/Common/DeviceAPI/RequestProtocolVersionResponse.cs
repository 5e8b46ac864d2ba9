namespace Calvarex.Common.DeviceAPI
{
    /// <summary>
    /// Payload: the protocol version, two bytes big-endian (0x0105 is 1.5).
    /// </summary>
    public class RequestProtocolVersionResponse : Response
    {
        public RequestProtocolVersionResponse(byte[] bytes) : base(bytes)
        {
            ProtocolVersion = (ushort)ReadNumber(0, 2);
        }

        public ushort ProtocolVersion { get; private set; }
    }
}
