using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.LFA
{
    /// <summary>
    /// Reply to SyncFileSystemCommand, naming the newest log. Payload: its size (4 bytes) and its zero-terminated name.
    /// </summary>
    public class SyncFileSystemResponse : Response
    {
        public SyncFileSystemResponse(byte[] bytes) : base(bytes)
        {
            Size = (int)ReadNumber(0, 4);
            int offset = 4;
            Filename = ReadString(ref offset);
        }

        public string Filename { get; private set; }
        public int Size { get; private set; }
    }
}
