/*
 * Sends one DTMF tone character to the device and keeps the tone character the device returns.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode
{
    public class RequestDTMFToneOperation : Operation
    {
        private char toneSent;
        private char toneReturned;

        public char DTMFToneSent { get { return toneSent; } }
        public char DTMFToneReturned { get { return toneReturned; } }

        public RequestDTMFToneOperation(char tone)
            : base()
        {
            toneSent = tone;
        }

        public RequestDTMFToneOperation(char tone, OperationCompletedCallback callback)
            : base(callback)
        {
            toneSent = tone;
        }

        protected override bool RunOperation()
        {
            // Accepted tones are '0' to '9', '#' and '*'. Anything else, such as 'A', is logged
            // and fails without contacting the device.
            if (((toneSent < '0') || (toneSent > '9')) &&
                (toneSent != '#') && (toneSent != '*'))
            {
                Utilities.Logger.Warn("Invalid DTMF Tone {0}", toneSent);
                return false;
            }
            var conv = new RequestDTMFToneConversation(toneSent);
            bool success = conv.Run(connection);
            // Copied whether or not the run succeeded; before any run it is '\0'.
            toneReturned = conv.DTMFToneReturned;
            return success;
        }
    }
}
