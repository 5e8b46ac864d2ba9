/*
 * Sends the scanning stop command, waits for the reply and copies its status byte into
 * ResponseStatus. A reply of any other type returns false instead.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNodePTT
{
    internal class RequestPTTScanningStopConversation : ConversationBase
    {
        public byte ResponseStatus { get; set; }

        public RequestPTTScanningStopConversation()
        {
        }

        protected override bool RunConversation()
        {
            IssueCommand(new RequestPTTScanningStopCommand());

            WaitForResponse();

            RequestPTTScanningStopResponse resp = Response as RequestPTTScanningStopResponse;
            if (resp == null)
            {
                return false;
            }

            ResponseStatus = resp.ResponseStatus;
            return true;
        }
    }
}
