/*
 * Looks up the delivery status of a previously sent message by its ID. It runs a
 * QueryMessageStatusConversation and exposes the returned status string.
 */
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.SkyNode;

namespace Calvarex.Common.SkyNode
{
    public class QueryMessageStatusOperation : Operation
    {
        public ushort MessageID { get { return this.messageID; } }

        /// <summary>
        /// Dereferences the conversation built in RunOperation, so reading this before the
        /// operation runs throws a NullReferenceException.
        /// </summary>
        public string MessageStatus { get { return this.qmc.MessageStatus; } }

        private QueryMessageStatusConversation qmc;
        private ushort messageID;

        public QueryMessageStatusOperation(ushort messageID) : base()
        {
            this.messageID = messageID;
        }

        public QueryMessageStatusOperation(ushort messageID, OperationCompletedCallback callback) : base()
        {
            this.messageID = messageID;
            this.callback = callback;
        }

        protected override bool RunOperation()
        {
            this.qmc = new QueryMessageStatusConversation(this.messageID);

            return this.qmc.Run(this.connection);
        }
    }
}
