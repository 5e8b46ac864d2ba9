/*
 * Listens on the connection for up to a timeout, then sends an ACK for each notification waiting
 * in the connection's queue and returns whether there were any. Read errors that look like
 * timeouts are tolerated if a protocol-version request still succeeds; otherwise they are
 * rethrown. With skipRead set, no read happens and only the notifications already queued are
 * acknowledged.
 */
namespace Calvarex.Common.DeviceAPI
{
    using Calvarex.Common.Utilities;
    using System;
    using System.IO;
    using System.Net.Sockets;

    /// <summary>
    /// Performs the actions needed to Listen to the Sky/Obdeno.
    /// </summary>
    public class JustListenConversation : ConversationBase
    {
        private int timeout;
        private bool skipRead;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="timeout">How long to listen for.</param>
        /// <param name="breakOnNotification">Should the conversation end when Notifications have been detected.</param>
        public JustListenConversation(int timeout = 300, bool breakOnNotification = false, bool skipRead = false)
        {
            this.timeout = timeout;
            this.breakOnNotification = breakOnNotification;
            this.skipRead = skipRead;
        }

        protected override bool RunConversation()
        {
            if (!this.skipRead)
            {
                try
                {
                    WaitForResponse(timeout, ignoreTimeout: true);
                }
                catch (Exception e)
                {
                    if (IsAcceptableException(e))
                    {
                        // A tolerated error triggers a RequestProtocolVersionConversation. Only if
                        // that returns false is the original exception rethrown, and the bare
                        // throw keeps its stack trace.
                        if (CheckConnection())
                        {
                            // OK, we're still really connected.  Don't worry about it.
                        }
                        else
                        {
                            throw;
                        }
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            if (Connection.NotificationQueue.Count > 0)
            {
                // Each queued notification gets its own ACK packet, built from that notification's
                // header bytes.
                foreach(Notification notification in Connection.NotificationQueue)
                {
                    Command AckCommand = new Command();
                    AckCommand.Bytes = notification.ACK();
                    IssueCommand(AckCommand);
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Acceptable means a TimeoutException, a SocketException with TimedOut or WouldBlock, an
        /// IOException whose inner exception is acceptable, or an AggregateException holding any of
        /// these after flattening. Example: an AggregateException wrapping an IOException around a
        /// TimedOut SocketException is acceptable. A null inner exception matches none of the casts
        /// and ends the recursion as false.
        /// </summary>
        private bool IsAcceptableException(Exception e)
        {
            bool acceptable = false;
            AggregateException aggregateException = e as AggregateException;
            if (aggregateException != null)
            {
                foreach(Exception inner in aggregateException.Flatten().InnerExceptions)
                {
                    acceptable = IsAcceptableException(inner);
                    if (acceptable) { break; }
                }
            }
            if (!acceptable)
            {
                TimeoutException timeout = e as TimeoutException;
                SocketException socket = e as SocketException;
                IOException io = e as IOException;

                if (socket != null)
                {
                    // Logged for every SocketException, including those whose code is then judged
                    // unacceptable.
                    Logger.Info("SocketException Error Code: {0}", socket.SocketErrorCode.ToString());
                }

                acceptable = timeout != null || (socket != null && (socket.SocketErrorCode == SocketError.TimedOut || socket.SocketErrorCode == SocketError.WouldBlock)) || (io != null && IsAcceptableException(io.InnerException));
            }
            return acceptable;
        }

        private bool CheckConnection()
        {
            return RunSubConversation(new RequestProtocolVersionConversation());
        }
    }
}
