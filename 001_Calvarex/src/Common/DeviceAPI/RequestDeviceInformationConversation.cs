/*
 * Sends a device-information request, waits up to 400 for the reply and copies the serial, part
 * number, protocol version and firmware into properties. The class is internal to this assembly
 * and is driven by GetDeviceInformationOperation.
 */
namespace Calvarex.Common.DeviceAPI
{
    class RequestDeviceInformationConversation : ConversationBase
    {
        public int Serial { get; private set; }
        public string PartNumberString { get; private set; }
        public ushort ProtocolVersion { get; private set; }
        public string FirmwareVersion { get; private set; }

        protected override bool RunConversation()
        {
            IssueCommand(new RequestDeviceInformationCommand());
            WaitForResponse(400);

            RequestDeviceInformationResponse response = Response as RequestDeviceInformationResponse;
            // Any other response returns false and leaves the properties unchanged.
            if (response == null)
            {
                return false;
            }

            Serial   = response.Serial;
            PartNumberString = response.PartNumberString;
            ProtocolVersion = response.ProtocolVersion;
            FirmwareVersion = response.FirmwareVersion;

            return true;
        }
    }
}
