using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.LFA
{
    /// <summary>
    /// Reply to CalcFileCRCCommand. Payload: status, then the file's CRC (Util.getCrc) as two bytes big-endian.
    /// </summary>
    public class CalcFileCRCResponse : Response
    {
        public CalcFileCRCResponse(byte[] bytes) : base(bytes)
        {
            Status = (DeviceConstants.RESPONSE_STATUS)Payload[0];
            FileCRC = (int)ReadNumber(1, 2);
        }

        public DeviceConstants.RESPONSE_STATUS Status { get; private set; }
        public int FileCRC { get; private set; }
    }
}
