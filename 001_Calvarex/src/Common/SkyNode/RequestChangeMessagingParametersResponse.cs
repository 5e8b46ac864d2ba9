using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// Response containing the current Messaging Parameters of the device (REMOTE)
    /// </summary>
    internal class RequestChangeMessagingParametersResponse : Response
    {
        /// <summary>
        /// Stays null when the payload is shorter than 2 bytes.
        /// </summary>
        public MessagingParameterSet MessagingParameters { get; private set; }

        public RequestChangeMessagingParametersResponse(byte[] bytes) : base(bytes)
        {
            if (Payload.Length >= 2)
            {
                MessagingParameters = new MessagingParameterSet(Payload);
            }
        }
    }
}
