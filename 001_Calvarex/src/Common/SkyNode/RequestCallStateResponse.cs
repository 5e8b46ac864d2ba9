/*
 * Maps the first payload byte to a call state through DeviceConstants.getCallState. With an empty
 * payload the state stays UNKNOWN, the value set by the field initializer.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// Response which contains the current Voice Call state
    /// </summary>
    internal class RequestCallStateResponse : Response
    {
        private DeviceConstants.CallState callState = DeviceConstants.CallState.UNKNOWN;

        public RequestCallStateResponse(byte[] bytes)
            : base(bytes)
        {
            if (Payload.Length >= 1)
            {
                callState = DeviceConstants.getCallState(Payload[0]);
            }
        }

        public DeviceConstants.CallState CallState => callState;
    }
}
