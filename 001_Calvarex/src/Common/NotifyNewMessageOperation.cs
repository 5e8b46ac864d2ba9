/*
 * Holds a byte payload and, when run, sends it to the device by running a
 * NotifyNewMessageConversation over the operation's connection, returning that conversation's
 * result.
 */
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.ObdeNo;

namespace Calvarex.Common
{
    public class NotifyNewMessageOperation : Operation
    {
        private byte[] payload;

        public byte[] GetOperationPayload()
        {
            return payload;
        }

        public NotifyNewMessageOperation(byte[] payload, OperationCompletedCallback callback = null)
        {
            this.callback = callback;
            // The array is stored by reference, not copied.
            this.payload = payload;
        }

        protected override bool RunOperation()
        {
            NotifyNewMessageConversation notifyNewMessageConversation = new NotifyNewMessageConversation(payload);
            return notifyNewMessageConversation.Run(connection);
        }
    }
}
