/*
 * Sends a floor release for GroupNumber and waits. A true result means only that a
 * RequestPTTReleaseTalkGroupFloorResponse came back; no status is read from it.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    internal class RequestPTTReleaseTalkGroupFloorConversation : ConversationBase
    {
        public byte GroupNumber { get; set; }

        public RequestPTTReleaseTalkGroupFloorConversation(byte groupNumber)
        {
            this.GroupNumber = groupNumber;
        }

        protected override bool RunConversation()
        {
            IssueCommand(new RequestPTTReleaseTalkGroupFloorCommand(GroupNumber));

            WaitForResponse();

            if (!(Response is RequestPTTReleaseTalkGroupFloorResponse))
            {
                return false;
            }

            return true;
        }
    }
}
