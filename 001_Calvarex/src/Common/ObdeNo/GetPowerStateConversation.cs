/*
 * Sends GetPowerStateCommand, waits for the reply and stores its power state. It returns false
 * when the reply is not a GetPowerStateResponse.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.ObdeNo
{
    public class GetPowerStateConversation : ConversationBase
    {
        public DeviceConstants.PowerStates CurrentPowerState { get; private set; }

        protected override bool RunConversation()
        {
            IssueCommand(new GetPowerStateCommand());
            WaitForResponse(5000);
            GetPowerStateResponse response = Response as GetPowerStateResponse;
            // A timeout, or a reply of another type, leaves CurrentPowerState at its previous
            // value.
            if (response == null)
            {
                return false;
            }
            CurrentPowerState = response.PowerState;
            return true;
        }
    }
}
