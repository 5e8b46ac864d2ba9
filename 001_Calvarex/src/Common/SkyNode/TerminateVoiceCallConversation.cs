/*
 * Sends a terminate-call command, waits up to 10000 ms for the matching reply, and keeps the
 * response status the device reports.
 */
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;

namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// Implements the TerminateVoiceCallConversation Conversation.
    /// </summary>
    public class TerminateVoiceCallConversation : ConversationBase
    {
        #region Properties

        /// <summary>
        /// PETS response status.
        /// </summary>
        public string ResponseStatus
        {
            get { return this.responseStatus; }
        }

        #endregion

        #region Constructor

        public TerminateVoiceCallConversation()
        {
        }

        #endregion

        #region Conversation Logic

        protected override bool RunConversation()
        {
            base.IssueCommand(new TerminateVoiceCallCommand());

            base.WaitForResponse(10000);

            TerminateVoiceCallResponse response = this.Response as TerminateVoiceCallResponse;

            if (response == null)
            {
                return false;
            }

            this.responseStatus = response.ResponseStatus;

            // Returns true as soon as a matching reply arrives. The status string is not inspected
            // here, so callers read ResponseStatus to learn how the hang-up went.
            return true;
        }

        #endregion

        #region Member Variables

        private string responseStatus;

        #endregion
    }
}
