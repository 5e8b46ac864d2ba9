/*
 * Sends the talker position query, waits for the reply and copies its PTTTalkerPosition into
 * TalkerPosition. A reply of any other type returns false and leaves the property as it was.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    internal class RequestPTTTalkerPositionConversation : ConversationBase
    {
        public PTTTalkerPosition TalkerPosition { get; set; }

        public RequestPTTTalkerPositionConversation()
        {
            
        }

        protected override bool RunConversation()
        {
            IssueCommand(new RequestPTTTalkerPositionCommand());

            WaitForResponse();

            RequestPTTTalkerPositionResponse resp = Response as RequestPTTTalkerPositionResponse;
            if (resp == null)
            {
                return false;
            }

            TalkerPosition = resp.TalkerPosition;
            return true;
        }
    }
}
