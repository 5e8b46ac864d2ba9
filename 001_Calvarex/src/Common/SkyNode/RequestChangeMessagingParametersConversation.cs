/*
 * Sends a new set of messaging parameters to the device, and keeps the parameter set the device
 * returns in ResponseParameters.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode
{
    internal class RequestChangeMessagingParametersConversation : ConversationBase
    {
        private MessagingParameterSet mParameters;
        public MessagingParameterSet ResponseParameters { get; private set; }

        public RequestChangeMessagingParametersConversation(MessagingParameterSet parameters)
        {
            this.mParameters = parameters;
        }

        protected override bool RunConversation()
        {
            IssueCommand(new RequestChangeMessagingParametersCommand(this.mParameters));

            WaitForResponse(10000);

            RequestChangeMessagingParametersResponse response = this.Response as RequestChangeMessagingParametersResponse;

            // A missing or differently typed response fails the run and leaves ResponseParameters
            // null.
            if (response == null)
            {
                return false;
            }

            this.ResponseParameters = response.MessagingParameters;

            return true;
        }
    }
}
