/*
 * Asks the device for its current voice call state and stores it, waiting up to 10000 ms for the
 * reply.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode
{
    internal class RequestCallStateConversation : ConversationBase
    {
        public DeviceConstants.CallState CallState { get { return this.callState; } }

        /// <summary>
        /// Stays UNKNOWN if no matching response is received.
        /// </summary>
        private DeviceConstants.CallState callState = DeviceConstants.CallState.UNKNOWN;

        protected override bool RunConversation()
        {
            this.IssueCommand(new RequestCallStateCommand());

            WaitForResponse(10000);

            RequestCallStateResponse response = this.Response as RequestCallStateResponse;

            if (response == null)
            {
                return false;
            }

            this.callState = response.CallState;

            return true;
        }
    }
}
