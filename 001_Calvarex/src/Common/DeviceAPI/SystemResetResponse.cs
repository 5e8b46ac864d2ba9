namespace Calvarex.Common.DeviceAPI
{
    /// <summary>
    /// The device accepted the reset; no payload.
    /// </summary>
    public class SystemResetResponse : Response
    {
        public SystemResetResponse(byte[] bytes) : base(bytes)
        {
        }
    }
}
