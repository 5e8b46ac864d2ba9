using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.ObdeNo
{
    /// <summary>
    /// The unit accepted the power down; no payload.
    /// </summary>
    public class PowerDownResponse : Response
    {
        public PowerDownResponse(byte[] bytes) : base(bytes)
        {
        }
    }
}
