namespace Calvarex.Common.DeviceAPI
{
    /// <summary>
    /// A keep-alive frame (class DeviceConstants.KEEP_ALIVE) sent by the device between replies.
    /// </summary>
    public class KeepAliveResponse : Response
    {
        public KeepAliveResponse(byte[] bytes) : base(bytes)
        {
        }
    }
}
