/*
 * Sends a system reset command built for the connection's device type and waits for the reset
 * response.
 */
namespace Calvarex.Common.DeviceAPI
{
    using Calvarex.Common.Utilities;
    using System;

    /// <summary>
    /// This conversation resets both an IC-Node bootable device.
    /// </summary>
    public class ResetConversation : ConversationBase
    {
        private string userFeedback;

        public string UserFeedback
        {
            get { return userFeedback; }
            set { userFeedback = value; }
        }

        private bool isRebooting;

        public bool IsRebooting
        {
            get { return isRebooting; }
            set { isRebooting = value; }
        }

        public ResetConversation() { }

        protected override bool RunConversation()
        {
            IssueCommand(new SystemResetCommand(Connection.DeviceType));
            // rc6000 needs 2s to restart, other devices need more
            WaitForResponse(2000);

            // A missing or wrong response throws a plain Exception instead of returning false, so
            // callers must catch it; true is the only value this method returns.
            if (!(Response is SystemResetResponse))
            {
                throw new Exception("No response received to reset.");
            }
            return true;
        }
    }
}
