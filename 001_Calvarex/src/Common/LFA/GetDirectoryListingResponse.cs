using Calvarex.Common.DeviceAPI;
using System.Collections.Generic;

namespace Calvarex.Common.LFA
{
    /// <summary>
    /// One segment of a directory listing. Payload: status, segment index (two bytes; 0xFFFF marks the last segment), then per file its zero-terminated name, size (4 bytes), year (2 bytes), month, day, hour, minute and second. A listing that does not end on an entry boundary sets PayloadError.
    /// </summary>
    public class GetDirectoryListingResponse : Response
    {
        public GetDirectoryListingResponse(byte[] bytes) : base(bytes)
        {
            Status = (DeviceConstants.RESPONSE_STATUS)Payload[0];
            SegmentIndex = (int)ReadNumber(1, 2);
            int offset = 3;
            while (offset < Payload.Length)
            {
                DirectoryListing file = new DirectoryListing();
                file.filename = ReadString(ref offset);
                if (offset + 11 > Payload.Length)
                {
                    PayloadError = true;
                    break;
                }
                file.fullpath = file.filename;
                file.size = (int)ReadNumber(offset, 4);
                file.year = (int)ReadNumber(offset + 4, 2);
                file.month = Payload[offset + 6];
                file.day = Payload[offset + 7];
                file.hour = Payload[offset + 8];
                file.minute = Payload[offset + 9];
                file.second = Payload[offset + 10];
                offset += 11;
                Files.Add(file);
            }
        }

        public DeviceConstants.RESPONSE_STATUS Status { get; private set; }
        public int SegmentIndex { get; private set; }
        public bool PayloadError { get; private set; }
        public List<DirectoryListing> Files { get; } = new List<DirectoryListing>();
    }
}
