using System.Text;
using Calvarex.Common.DeviceAPI;
using static Calvarex.Common.DeviceAPI.DeviceConstants;

namespace Calvarex.Common.RC6000AS
{
    /// <summary>
    /// A command of the CDU class (0x30). Payloads:
    /// CDU_DISPLAY_UPDATE: row, column, then the ASCII text written there; the reply is a bare ack
    /// (CDUDisplayUpdateResponse).
    /// CDU_DISPLAY_CONFIG: brightness, right LED state, left LED state, where 0 (LED_NO_CHANGE, or
    /// brightness 0) keeps the current value; the reply carries the configuration now in force
    /// (CDUDisplayConfigurationResponse), so all zeros reads it.
    /// CDU_KEY_EVENT: 1 to have key presses reported, 0 to stop; the reply is a bare ack
    /// (CDUKeyEventResponse). A reported key press arrives as a CDUKeyNotification.
    /// </summary>
    internal class CDUCommand : Command
    {
        public CDUCommand(byte code, params byte[] payload)
        {
            byte[] bytes = StartMsg(CDU_COMMAND_HEX30, code, HEADER_LENGTH + payload.Length + CRC_LENGTH, SKYNODE_ATTN);
            payload.CopyTo(bytes, HEADER_LENGTH);
            Bytes = FinishMsg(bytes);
        }

        public static CDUCommand DisplayUpdate(byte row, byte column, string text)
        {
            byte[] payload = new byte[2 + text.Length];
            payload[0] = row;
            payload[1] = column;
            Encoding.ASCII.GetBytes(text).CopyTo(payload, 2);
            return new CDUCommand(CDU_DISPLAY_UPDATE, payload);
        }

        public static CDUCommand DisplayConfiguration(byte brightness, CDU_LED_State right, CDU_LED_State left)
        {
            return new CDUCommand(CDU_DISPLAY_CONFIG, brightness, (byte)right, (byte)left);
        }

        public static CDUCommand KeyEvents(bool report)
        {
            return new CDUCommand(CDU_KEY_EVENT, (byte)(report ? 1 : 0));
        }
    }

    /// <summary>
    /// Sends one CDU command and keeps the reply.
    /// </summary>
    public class CDUOperation : Operation
    {
        private readonly Command command;

        internal CDUOperation(Command command, OperationCompletedCallback callback) : base(callback)
        {
            this.command = command;
        }

        /// <summary>
        /// The reply, or null when none of the expected type came.
        /// </summary>
        public Response Reply { get; private set; }

        /// <summary>
        /// Brightness and LED states (right, left) of a display configuration reply.
        /// </summary>
        public byte Brightness { get { return (Reply as CDUDisplayConfigurationResponse)?.CurrentBrightness ?? 0; } }
        public CDU_LED_State[] LEDState { get { return (Reply as CDUDisplayConfigurationResponse)?.CurrentLEDState; } }

        protected override bool RunOperation()
        {
            Conversation c = new Conversation(command);
            bool result = c.Run(connection);
            Reply = c.Reply;
            return result;
        }

        private class Conversation : ConversationBase
        {
            private readonly Command command;
            public Response Reply;

            public Conversation(Command command)
            {
                this.command = command;
            }

            protected override bool RunConversation()
            {
                IssueCommand(command);
                WaitForResponse(1000);
                Reply = Response;
                return Response is CDUDisplayUpdateResponse || Response is CDUDisplayConfigurationResponse || Response is CDUKeyEventResponse;
            }
        }
    }

    /// <summary>
    /// A key pressed on the unit, sent unasked once key events are on. Payload: the key code.
    /// </summary>
    public class CDUKeyNotification : Notification
    {
        public CDUKeyNotification(byte[] bytes) : base(bytes)
        {
            Key = (CDUKeyTypes)Payload[0];
        }

        public CDUKeyTypes Key { get; private set; }
    }
}
