using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.LFA
{
    /// <summary>
    /// One segment of a file read. Payload: status, segment index (two bytes; 0xFFFF marks the last segment), then the data.
    /// </summary>
    public class ReadFileResponse : Response
    {
        public ReadFileResponse(byte[] bytes) : base(bytes)
        {
            Status = (DeviceConstants.RESPONSE_STATUS)Payload[0];
            SegmentIndex = (int)ReadNumber(1, 2);
            ReceivedBytes = new byte[Payload.Length - 3];
            System.Array.Copy(Payload, 3, ReceivedBytes, 0, ReceivedBytes.Length);
        }

        public DeviceConstants.RESPONSE_STATUS Status { get; private set; }
        public int SegmentIndex { get; private set; }
        public byte[] ReceivedBytes { get; private set; }
    }
}
