using System;
using System.Collections.Generic;
using System.Linq;
using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.ObdeNo
{
    /// <summary>
    /// A command to the unit's IMU (0xC0/0x04). Payload: the IMU sub-command, then its arguments;
    /// numbers are IEEE-754 single floats, big-endian. The unit answers each with an IMUResponse of
    /// the same sub-command.
    ///   INIT   [0x00]: resets the IMU's calibration (raw magnetometer output); reply [0x00] + 9
    ///          floats, the mounting rotation matrix in the order CalibrationRoutine takes it.
    ///   STREAM [0x01][rate hi][rate lo]: streams samples at rate Hz, 0 stops; reply [0x01], then
    ///          while streaming one SAMPLE reply [0x02] + 12 floats per sample: magnetometer x y z,
    ///          accelerometer x y z, gyro x y z (rad/s), yaw pitch roll (degrees).
    ///   SET    [0x03] + 9 floats (matrix, row by row) + 3 floats (vector): stores the calibration,
    ///          corrected = matrix * (raw - vector). [0x03] alone leaves calibration mode, with the
    ///          stored calibration in force. Reply [0x03].
    /// </summary>
    public class IMUCommand : Command
    {
        public const byte INIT = 0x00;
        public const byte STREAM = 0x01;
        public const byte SAMPLE = 0x02;
        public const byte SET = 0x03;

        public IMUCommand(byte subCommand, params byte[] arguments)
        {
            byte[] bytes = StartMsg(DeviceConstants.SYSTEM_COMMAND, DeviceConstants.SC_SEND_IMU_COMMAND, DeviceConstants.HEADER_LENGTH + 1 + arguments.Length + DeviceConstants.CRC_LENGTH);
            bytes[5] = subCommand;
            Array.Copy(arguments, 0, bytes, 6, arguments.Length);
            this.Bytes = FinishMsg(bytes);
        }

        public static byte[] Floats(IEnumerable<float> values)
        {
            return values.Select(v => BitConverter.ToUInt32(BitConverter.GetBytes(v), 0))
                .SelectMany(n => new[] { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n }).ToArray();
        }
    }
}
