using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.ObdeNo
{
    /// <summary>
    /// Queries, starts or stops an operational mode such as maintenance logging, and reads back
    /// the logging mode and the seconds it has left.
    /// </summary>
    public class OperationalModeConversation : ConversationBase
    {
        private DeviceConstants.OperationalMode mode;
        private DeviceConstants.OperationalModeAction action;
        private int durationSecs;

        public OperationalModeConversation(DeviceConstants.OperationalMode mode, DeviceConstants.OperationalModeAction action, int durationSecs)
        {
            this.mode = mode;
            this.action = action;
            this.durationSecs = durationSecs;
        }

        public DeviceConstants.LoggingMode LoggingMode { get; private set; }
        public int DurationSecs { get; private set; }

        protected override bool RunConversation()
        {
            IssueCommand(new OperationalModeCommand(mode, action, durationSecs));
            WaitForResponse(5000);
            OperationalModeResponse response = Response as OperationalModeResponse;
            if (response == null)
            {
                return false;
            }
            LoggingMode = response.LoggingMode;
            DurationSecs = response.DurationSecs;
            return true;
        }
    }
}
