/*
 * Sends a volume level to the device and records the level the device reports back, so callers can
 * compare the requested and returned values.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode
{
    internal class RequestAdjustVolumeConversation : ConversationBase
    {
        public byte AdjustVolumeSent { get { return this.levelSent; } }

        public byte AdjustVolumeReturned {  get { return this.levelReturned; } }

        private byte levelSent;
        private byte levelReturned;

        public RequestAdjustVolumeConversation(byte level) : base()
        {
            this.levelSent = level;
        }

        protected override bool RunConversation()
        {
            this.IssueCommand(new RequestAdjustVolumeCommand(this.levelSent));

            // Waits only 500 ms. If no matching response arrives, the cast below yields null and
            // the conversation fails.
            WaitForResponse(500);

            RequestAdjustVolumeResponse response = this.Response as RequestAdjustVolumeResponse;

            if (response == null)
            {
                return false;
            }

            this.levelReturned = response.AdjustVolume;

            return true;
        }
    }
}
