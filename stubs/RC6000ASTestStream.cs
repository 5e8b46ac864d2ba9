// Stand-in for an RC6000/AS display unit (a device, not rebuilt here): a stream that answers the
// frame protocol as the unit would, from its own state. It identifies itself as serial 4711,
// hardware "RC6000/AS", firmware 1.4.2, protocol 0x0102; keeps a 4 x 20 character display,
// brightness and the two LED states; reports key presses (PressKey) once key events are on; and
// answers anything else with a NAK. Payload layouts are those documented in RC6000AS/CDUCommands.cs.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;

namespace Calvarex.Common.Testing
{
    public class RC6000ASTestStream : DeviceTestStream
    {
        public const int Rows = 4, Columns = 20;

        private readonly char[][] display = Enumerable.Range(0, Rows).Select(r => new string(' ', Columns).ToCharArray()).ToArray();
        private readonly Queue<byte> pressedKeys = new Queue<byte>();
        private bool reportKeys;

        public byte Brightness { get; private set; } = 8;
        public DeviceConstants.CDU_LED_State RightLED { get; private set; } = DeviceConstants.CDU_LED_State.LED_OFF;
        public DeviceConstants.CDU_LED_State LeftLED { get; private set; } = DeviceConstants.CDU_LED_State.LED_OFF;

        public RC6000ASTestStream()
        {
            commandQueue = new Queue<byte[]>();
            replyQueue = new Queue<byte[]>();
            inputBuffer = new List<byte>();
            this.SetDescription(DeviceConstants.ConnectionMethod.Serial, "Test stream - RC6000/AS stand-in", "stand-in rc6000as");
        }

        /// <summary>
        /// The text now on one display row.
        /// </summary>
        public string DisplayRow(int row)
        {
            lock (display)
                return new string(display[row]);
        }

        /// <summary>
        /// A key pressed on the unit; it is sent, when key events are on, ahead of the next reply.
        /// </summary>
        public void PressKey(DeviceConstants.CDUKeyTypes key)
        {
            lock (pressedKeys)
                pressedKeys.Enqueue((byte)key);
        }

        protected override byte[] selectReply(byte[] command)
        {
            byte[] payload = command.Skip(DeviceConstants.HEADER_LENGTH).Take(command.Length - DeviceConstants.HEADER_LENGTH - DeviceConstants.CRC_LENGTH).ToArray();
            lock (pressedKeys)
                while (reportKeys && pressedKeys.Count > 0)
                    replyQueue.Enqueue(Frame(DeviceConstants.SKYNODE_ATTN, DeviceConstants.CDU_COMMAND_HEX30, DeviceConstants.CDU_KEY_EVENT, pressedKeys.Dequeue()));

            if (command[1] == DeviceConstants.SHARED_COMMAND_HEX20 && command[2] == DeviceConstants.SH2_REQUEST_DEVICE_INFO)
            {
                byte[] info = new byte[] { 0, 0, 0x12, 0x67, 0x01, 0x02 }.Concat(Encoding.ASCII.GetBytes("RC6000/AS\01.4.2\0")).ToArray();
                return Reply(command, info);
            }
            if (command[1] != DeviceConstants.CDU_COMMAND_HEX30)
                return buildNAK(command);

            switch (command[2])
            {
                case DeviceConstants.CDU_DISPLAY_UPDATE:
                    if (payload.Length < 2 || payload[0] >= Rows)
                        return buildNAK(command);
                    lock (display)
                        for (int i = 0; i < payload.Length - 2 && payload[1] + i < Columns; i++)
                            display[payload[0]][payload[1] + i] = (char)payload[2 + i];
                    return Reply(command);
                case DeviceConstants.CDU_DISPLAY_CONFIG:
                    if (payload.Length < 3)
                        return buildNAK(command);
                    if (payload[0] != 0)
                        Brightness = payload[0];
                    if (payload[1] != 0)
                        RightLED = (DeviceConstants.CDU_LED_State)payload[1];
                    if (payload[2] != 0)
                        LeftLED = (DeviceConstants.CDU_LED_State)payload[2];
                    return Reply(command, Brightness, (byte)RightLED, (byte)LeftLED);
                case DeviceConstants.CDU_KEY_EVENT:
                    if (payload.Length < 1)
                        return buildNAK(command);
                    reportKeys = payload[0] != 0;
                    return Reply(command);
            }
            return buildNAK(command);
        }

        private byte[] Reply(byte[] command, params byte[] payload)
        {
            return Frame(DeviceConstants.ACK, command[1], command[2], payload);
        }

        private byte[] Frame(byte type, byte commandClass, byte code, params byte[] payload)
        {
            byte[] frame = new byte[DeviceConstants.HEADER_LENGTH + payload.Length + DeviceConstants.CRC_LENGTH];
            frame[0] = type;
            frame[1] = commandClass;
            frame[2] = code;
            payload.CopyTo(frame, DeviceConstants.HEADER_LENGTH);
            return AddCRC(AddLength(frame));
        }
    }
}
