/*
 * Sends a short burst data message through an IssueSBDConversation. It exposes the conversation's
 * message ID, status and waiting flag, together with the time the operation was created.
 */
using System;
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.SkyNode
{
    public class IssueSBDOperation : Operation
    {
        public SBDMessage Message { get { return this.message; } }

        /// <summary>
        /// MessageID and MessageStatus read the conversation directly, so they are only usable
        /// after RunOperation has created it.
        /// </summary>
        public ushort? MessageID { get { return this.sbdConversation.MessageID; } }

        public string MessageStatus { get { return this.sbdConversation.MessageStatus; } }

        public DateTime CreationTime { get; private set; } = DateTime.Now;

        /// <summary>
        /// Reports true, meaning still waiting, until the conversation exists.
        /// </summary>
        public bool Waiting { get { return this.sbdConversation?.Waiting ?? true; } }

        public IssueSBDOperation (SBDMessage message, OperationCompletedCallback callback = null)
        {
            this.callback = callback;
            this.message = message;
        }

        protected override bool RunOperation()
        {
            this.sbdConversation = new IssueSBDConversation(this.message.messageBytes, this.message.ExtraInfo);

            return this.sbdConversation.Run(this.connection);
        }

        private SBDMessage message;
        private IssueSBDConversation sbdConversation;
    }
}
