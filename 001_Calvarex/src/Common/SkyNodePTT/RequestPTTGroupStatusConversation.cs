/*
 * Requests the status of the group number fixed at construction, waits for the reply and exposes
 * its GroupInfo. A reply of any other type returns false and leaves GroupInfo as it was.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    internal class RequestPTTGroupStatusConversation : ConversationBase
    {
        private byte GroupNumber { get; set; }
        public PTTGroupInfo GroupInfo { get; set; }

        public RequestPTTGroupStatusConversation(byte groupNumber)
        {
            this.GroupNumber = groupNumber;
        }

        protected override bool RunConversation()
        {
            IssueCommand(new RequestPTTGroupStatusCommand(GroupNumber));

            WaitForResponse();
            RequestPTTGroupStatusResponse resp = Response as RequestPTTGroupStatusResponse;
            if(resp == null)
            {
                return false;
            }

            GroupInfo = resp.GroupInfo;
            return true;
        }
    }
}
