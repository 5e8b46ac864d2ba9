/*
 * Sends a power-down command and waits for the reply. It succeeds only when that reply is a
 * PowerDownResponse; any other reply, or none, fails.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.ObdeNo
{
    public class PowerDownConversation : ConversationBase
    {
        protected override bool RunConversation()
        {
            IssueCommand(new PowerDownCommand());
            WaitForResponse(5000);
            PowerDownResponse response = Response as PowerDownResponse;
            if (response == null)
            {
                return false;
            }
            return true;
        }
    }
}
