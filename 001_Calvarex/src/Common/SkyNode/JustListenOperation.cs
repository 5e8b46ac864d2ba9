/*
 * Listens on the connection without sending a request, using a JustListenConversation, then has
 * the connection manager process whatever notifications arrived.
 */
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.SkyNode;
using Calvarex.Common.Utilities;

namespace Calvarex.Common.SkyNode
{
    public class JustListenOperation : Operation
    {
        private bool breakOnNotification;
        private bool skipRead;

        public JustListenOperation(bool breakOnNotification = true, bool skipRead = false)
        {
            this.breakOnNotification = breakOnNotification;
            this.skipRead = skipRead;
        }

        protected override bool RunOperation()
        {
            // The two constructor flags are passed through unchanged, alongside the fixed 300.
            JustListenConversation conversation = new JustListenConversation(300, this.breakOnNotification, this.skipRead);

            bool success = conversation.Run(connection);

            // This runs even when the listen failed, so notifications gathered so far are still
            // handled.
            connectionManager.ProcessNotifications();

            return success;
        }
    }
}
