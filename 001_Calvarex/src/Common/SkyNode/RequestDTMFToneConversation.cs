/*
 * Sends one DTMF tone character to the device and records the character returned in the reply,
 * waiting up to 10000 ms.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode
{
    internal class RequestDTMFToneConversation : ConversationBase
    {
        public char DTMFToneSent { get { return this.toneSent; } }

        public char DTMFToneReturned { get { return this.toneReturned; } }

        private char toneSent;
        private char toneReturned;

        public RequestDTMFToneConversation(char tone) : base()
        {
            this.toneSent = tone;
        }

        protected override bool RunConversation()
        {
            this.IssueCommand(new RequestDTMFToneCommand(this.toneSent));

            WaitForResponse(10000);

            RequestDTMFToneResponse response = this.Response as RequestDTMFToneResponse;

            // Without a matching reply, DTMFToneReturned stays at its default of '\0' and the run
            // fails.
            if (response == null)
            {
                return false;
            }

            this.toneReturned = response.DTMFTone;

            return true;
        }
    }
}
