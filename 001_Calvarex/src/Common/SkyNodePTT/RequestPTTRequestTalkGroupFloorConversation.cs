/*
 * Asks for the talk floor on GroupNumber and copies the reply's status into ResponseStatus. Unlike
 * the other PTT conversations in this set, it passes 1000 to WaitForResponse. A reply of any other
 * type returns false and leaves the status unchanged.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    internal class RequestPTTRequestTalkGroupFloorConversation : ConversationBase
    {
        public byte GroupNumber { get; set; }
        public PTTRequestTalkGroupFloorResult ResponseStatus { get; set; }

        public RequestPTTRequestTalkGroupFloorConversation(byte groupNumber)
        {
            this.GroupNumber = groupNumber;
        }

        protected override bool RunConversation()
        {
            IssueCommand(new RequestPTTRequestTalkGroupFloorCommand(GroupNumber));

            WaitForResponse(1000);

            RequestPTTRequestTalkGroupFloorResponse resp = Response as RequestPTTRequestTalkGroupFloorResponse;
            if (resp == null)
            {
                return false;
            }

            ResponseStatus = resp.ResponseStatus;
            return true;
        }
    }
}
