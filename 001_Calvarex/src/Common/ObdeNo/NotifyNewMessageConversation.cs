/*
 * Runs a single exchange: it sends the caller's bytes as the payload of one new-message frame and
 * waits for the unit's reply. The result tells whether the unit acknowledged the frame.
 */
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.ObdeNo
{
    /// <summary>
    /// Passes a new message to the unit as a new-message frame (0x11/0xE0) and waits for its
    /// acknowledgement.
    /// </summary>
    public class NotifyNewMessageConversation : ConversationBase
    {
        /// <summary>
        /// Copied whole into the frame, directly after the header.
        /// </summary>
        private byte[] payload;

        public NotifyNewMessageConversation(byte[] payload)
        {
            this.payload = payload;
        }

        protected override bool RunConversation()
        {
            IssueCommand(new NotifyNewMessageCommand(payload));
            WaitForResponse(5000);
            // Any reply other than a NAKResponse counts as success. No reply within the wait
            // counts as failure.
            return Response != null && !(Response is NAKResponse);
        }

        private class NotifyNewMessageCommand : Command
        {
            public NotifyNewMessageCommand(byte[] payload)
            {
                // The frame length is the header plus the payload plus the CRC. For example, a
                // 10-byte payload gives HEADER_LENGTH + 10 + CRC_LENGTH.
                byte[] bytes = StartMsg(DeviceConstants.MESSAGE_NOTIFICATION, DeviceConstants.MN_NEW_MESSAGE, DeviceConstants.HEADER_LENGTH + payload.Length + DeviceConstants.CRC_LENGTH);
                System.Array.Copy(payload, 0, bytes, DeviceConstants.HEADER_LENGTH, payload.Length);
                this.Bytes = FinishMsg(bytes);
            }
        }
    }
}
