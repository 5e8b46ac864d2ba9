/*
 * Asks the device how many messages are waiting by running a QueryForNewMessagesConversation, and
 * exposes that count as InboxCount.
 */
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.SkyNode;

namespace Calvarex.Common.SkyNode
{
    public class QueryForNewMessagesOperation : Operation
    {
        /// <summary>
        /// Reads the conversation created in RunOperation, so this value is only available after
        /// the operation has run.
        /// </summary>
        public int InboxCount { get { return this.qnc.NumMessages; } }

        private QueryForNewMessagesConversation qnc;

        public QueryForNewMessagesOperation() : base()
        {
        }

        public QueryForNewMessagesOperation(OperationCompletedCallback callback) : base()
        {
            this.callback = callback;
        }

        protected override bool RunOperation()
        {
            this.qnc = new QueryForNewMessagesConversation();

            return this.qnc.Run(this.connection);
        }
    }
}
