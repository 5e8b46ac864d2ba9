/*
 * Drives one voice call request. The parameterless constructor answers an incoming call and the
 * number constructor dials out. Both send a RequestVoiceCallCommand, wait up to 10000 ms and read
 * the success flag and status from the reply.
 */
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;

namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// Implements the RequestVoiceCallConversation Conversation.
    /// </summary>
    public class RequestVoiceCallConversation : ConversationBase
    {
        #region Properties

        /// <summary>
        /// Call success.
        /// </summary>
        public bool CallSuccess
        {
            get { return this.callSuccess; }
        }

        /// <summary>
        /// Pets response status.
        /// </summary>
        public string ResponseStatus
        {
            get { return this.responseStatus; }
        }

        #endregion

        #region Constructor

        public RequestVoiceCallConversation()
        {
            this.answering = true;
        }

        public RequestVoiceCallConversation(string number)
        {
            this.answering = false;
            this.phoneNumber = number;
        }
        #endregion

        #region Conversation Logic

        /// <summary>
        /// Run the conversation by building and sending the request command and parsing the response.
        /// </summary>
        protected override bool RunConversation()
        {
            // Answering uses the parameterless command form; dialing uses the form that carries
            // the number.
            RequestVoiceCallCommand command = answering ? new RequestVoiceCallCommand() : new RequestVoiceCallCommand(this.phoneNumber);

            base.IssueCommand(command);

            base.WaitForResponse(10000);

            if(this.Response == null)
            {
                return false;
            }

            // The reply is re-parsed from its raw bytes rather than cast to a response type, so
            // any non-null response is accepted here.
            RequestVoiceCallResponse response = new RequestVoiceCallResponse(this.Response.Bytes);

            this.callSuccess = response.CallSuccess;
            this.responseStatus = response.ResponseStatus;

            // A reply that reports failure still fills ResponseStatus before false is returned.
            return this.callSuccess;
        }

        #endregion

        #region Member Variables

        private bool answering;
        private string phoneNumber;

        private bool callSuccess;
        private string responseStatus;

        #endregion
    }
}
