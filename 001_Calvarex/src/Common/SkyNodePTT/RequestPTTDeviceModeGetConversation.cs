/*
 * Sends the mode query, waits for the reply and copies its mode into Mode. A reply of any other
 * type makes the conversation return false and leaves Mode unchanged.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    internal class RequestPTTDeviceModeGetConversation : ConversationBase
    {
        public RequestPTTDeviceModeGetConversation()
        {
        }

        protected override bool RunConversation()
        {
            IssueCommand(new RequestPTTDeviceModeGetCommand());
            WaitForResponse();
            RequestPTTDeviceModeGetResponse resp = Response as RequestPTTDeviceModeGetResponse;

            if (resp == null)
            {
                return false;
            }

            Mode = resp.Mode;
            return true;
        }

        public PTTDeviceMode Mode { get; set; }
    }
}
