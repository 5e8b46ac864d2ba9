namespace Calvarex.Common.DeviceAPI
{
    /// <summary>
    /// The device refused the last command; the first payload byte gives the reason.
    /// </summary>
    public class NAKResponse : Response
    {
        public NAKResponse(byte[] bytes) : base(bytes)
        {
        }

        public DeviceConstants.NAKReasonCode NAKReason
        {
            get { return (DeviceConstants.NAKReasonCode)Payload[0]; }
        }
    }
}
