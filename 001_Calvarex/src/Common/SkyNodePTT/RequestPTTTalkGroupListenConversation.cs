/*
 * Asks the device to listen to the group fixed at construction and copies the reply's status byte
 * into ResponseStatus. A reply other than RequestPTTTalkGroupListenResponse returns false and
 * leaves the status unchanged.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    internal class RequestPTTTalkGroupListenConversation : ConversationBase
    {
        private byte GroupNumber { get; set; }
        public byte ResponseStatus { get; set; }

        public RequestPTTTalkGroupListenConversation(byte groupNumber)
        {
            this.GroupNumber = groupNumber;
        }
        protected override bool RunConversation()
        {
            IssueCommand(new RequestPTTTalkGroupListenCommand(GroupNumber));

            WaitForResponse();

            RequestPTTTalkGroupListenResponse resp = Response as RequestPTTTalkGroupListenResponse;
            if (resp == null)
            {
                return false;
            }

            ResponseStatus = resp.ResponseStatus;
            return true;
        }
    }
}
