using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.ObdeNo
{
    /// <summary>
    /// Reply to GetPowerStateCommand. Payload: the power state.
    /// </summary>
    public class GetPowerStateResponse : Response
    {
        public GetPowerStateResponse(byte[] bytes) : base(bytes)
        {
            PowerState = (DeviceConstants.PowerStates)Payload[0];
        }

        public DeviceConstants.PowerStates PowerState { get; private set; }
    }
}
