/*
 * Asks the device for its current voice call state and stores it both on this operation and on the
 * shared connection manager.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode
{
    public class RequestCallStateOperation : Operation
    {
        private DeviceConstants.CallState callState;

        public RequestCallStateOperation()
            : base() { }
        public RequestCallStateOperation(OperationCompletedCallback callback)
            : base(callback) { }

        protected override bool RunOperation()
        {
            var conv = new RequestCallStateConversation();
            var success = conv.Run(connection);
            callState = conv.CallState;
            // Written even when the conversation fails, so the manager takes whatever state the
            // conversation reported.
            connectionManager.CurrentCallState = callState;
            return success;
        }

        public DeviceConstants.CallState CallState => callState;
    }
}
