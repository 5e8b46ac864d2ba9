/*
 * Asks the device to turn emergency and event states on or off through a single payload, then runs
 * a system status query to pick up the resulting operation mode.
 */
namespace Calvarex.Common.SkyNode
{
    internal class RequestToPerformCommandConversation : DeviceAPI.ConversationBase
    {
        public string OpMode { get; protected set; }

        private byte[] payload;

        public RequestToPerformCommandConversation(
            bool emergencyOn = false,
            bool emergencyOff = false,
            bool event1On = false, 
            bool event1Off = false, 
            bool event2On = false, 
            bool event2Off = false, 
            bool event3On = false, 
            bool event3Off = false)
        {
            // Each flag sets one bit of the first payload byte, from emergency on in bit 0 to
            // event 3 off in bit 7. For example, emergencyOn with event1Off gives 0x01 | 0x08 =
            // 0x09.
            byte payloadHighByte = 0x00;

            if (emergencyOn) payloadHighByte |= 0x01;
            if (emergencyOff) payloadHighByte |= 0x02;
            if (event1On) payloadHighByte |= 0x04;
            if (event1Off) payloadHighByte |= 0x08;
            if (event2On) payloadHighByte |= 0x10;
            if (event2Off) payloadHighByte |= 0x20;
            if (event3On) payloadHighByte |= 0x40;
            if (event3Off) payloadHighByte |= 0x80;

            // Only the first of the four bytes can ever be nonzero.
            this.payload = new byte[4] {payloadHighByte, 0x00, 0x00, 0x00 };
        }

        protected override bool RunConversation()
        {
            base.IssueCommand(new RequestToPerformCommandCommand(this.payload));
            base.WaitForResponse(10000);

            RequestToPerformCommandResponse response = this.Response as RequestToPerformCommandResponse;

            if (response == null)
            {
                return false;
            }

            RequestSystemStatusConversation statusCon = new RequestSystemStatusConversation();
        
            // A failed status query does not fail this conversation; OpMode simply stays null.
            if (this.RunSubConversation(statusCon))
            {
                this.OpMode = statusCon.OpMode;
            }

            return true;
        }
    }
}
