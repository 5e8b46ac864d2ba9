/*
 * Sends a mode set for the mode given at construction and waits for the reply. Success means only
 * that the reply was a RequestPTTDeviceModeSetResponse; nothing inside the reply is read here.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    internal class RequestPTTDeviceModeSetConversation : ConversationBase
    {
        public PTTDeviceMode Mode { get; set; }

        public RequestPTTDeviceModeSetConversation(PTTDeviceMode newMode)
        {
            this.Mode = newMode;
        }

        protected override bool RunConversation()
        {
            IssueCommand(new RequestPTTDeviceModeSetCommand(Mode));

            WaitForResponse();

            if (!(Response is RequestPTTDeviceModeSetResponse))
            {
                return false;
            }

            return true;
        }
    }
}
