/*
 * Answers an incoming voice call by running a RequestVoiceCallConversation built without a number
 * over the operation's connection, and keeps the device's response status for callers to read
 * afterwards.
 */
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.SkyNode;

namespace Calvarex.Common.SkyNode
{
    public class AnswerVoiceCallOperation : Operation
    {
        public string ResponseStatus { get { return this.responseStatus; } }

        private string responseStatus;

        public AnswerVoiceCallOperation() : base()
        {
        }

        public AnswerVoiceCallOperation(OperationCompletedCallback callback) : base(callback)
        {
        }

        protected override bool RunOperation()
        {
            RequestVoiceCallConversation conversation = new RequestVoiceCallConversation();

            bool success = conversation.Run(this.connection);

            // The status is copied whether or not the call succeeded. If no reply arrived, it
            // stays null.
            this.responseStatus = conversation.ResponseStatus;

            return success;
        }
    }
}
