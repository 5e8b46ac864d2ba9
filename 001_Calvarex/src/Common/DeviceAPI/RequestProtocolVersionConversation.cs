/*
 * Asks the device for its protocol version using a command built for the connection's device type.
 * It stores the version on success and returns false on any other response. JustListenConversation
 * uses it to test whether the link still answers.
 */
namespace Calvarex.Common.DeviceAPI
{
    public class RequestProtocolVersionConversation : ConversationBase
    {
        private ushort protocolVersion;
        public RequestProtocolVersionConversation()
        {
        }

        public ushort ProtocolVersion
        {
            get
            {
                return protocolVersion;
            }
        }

        protected override bool RunConversation()
        {
            IssueCommand(new RequestProtocolVersionCommand(Connection.DeviceType));
            WaitForResponse(400);

            RequestProtocolVersionResponse response = Response as RequestProtocolVersionResponse;
            if (response == null)
            {
                return false;
            }

            // ProtocolVersion stays 0 until a run succeeds.
            protocolVersion = response.ProtocolVersion;
            return true;
        }
    }
}
