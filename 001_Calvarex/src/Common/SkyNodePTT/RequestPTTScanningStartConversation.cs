/*
 * Starts scanning with the mask fixed at construction, waits for the reply and copies its status
 * byte. A reply of any other type returns false and leaves ResponseStatus at its previous value,
 * which is 0 on a new instance.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    internal class RequestPTTScanningStartConversation : ConversationBase
    {
        private ushort GroupMask { get; set; }
        public byte ResponseStatus { get; set; }

        public RequestPTTScanningStartConversation(ushort groupMask)
        {
            this.GroupMask = groupMask;
        }

        protected override bool RunConversation()
        {
            IssueCommand(new RequestPTTScanningStartCommand(GroupMask));

            WaitForResponse();

            RequestPTTScanningStartResponse resp = Response as RequestPTTScanningStartResponse;
            if (resp == null)
            {
                return false;
            }

            ResponseStatus = resp.ResponseStatus;
            return true;
        }
    }
}
