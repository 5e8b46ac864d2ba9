/*
 * Hangs up the current voice call by running a TerminateVoiceCallConversation over the operation's
 * connection, and keeps the response status the device returned.
 */
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.SkyNode;

namespace Calvarex.Common.SkyNode
{
    public class EndVoiceCallOperation : Operation
    {
        public string ResponseStatus { get { return this.responseStatus; } }

        private string responseStatus;

        public EndVoiceCallOperation() : base()
        {
        }

        public EndVoiceCallOperation(OperationCompletedCallback callback) : base()
        {
            // The inherited callback field is assigned directly after the parameterless base
            // constructor has run.
            this.callback = callback;
        }

        protected override bool RunOperation()
        {
            TerminateVoiceCallConversation conversation = new TerminateVoiceCallConversation();

            bool success = conversation.Run(this.connection);

            this.responseStatus = conversation.ResponseStatus;

            return success;
        }
    }
}
