using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.ObdeNo
{
    /// <summary>
    /// Queries, starts or stops an operational mode (0xC0/0x05). Payload: mode, action, then the
    /// duration in seconds, four bytes big-endian.
    /// </summary>
    public class OperationalModeCommand : Command
    {
        public OperationalModeCommand(DeviceConstants.OperationalMode mode, DeviceConstants.OperationalModeAction action, int durationSecs)
        {
            byte[] bytes = StartMsg(DeviceConstants.SYSTEM_COMMAND, DeviceConstants.SC_OPERATIONAL_MODE, DeviceConstants.HEADER_LENGTH + 6 + DeviceConstants.CRC_LENGTH);
            bytes[5] = (byte)mode;
            bytes[6] = (byte)action;
            bytes[7] = (byte)(durationSecs >> 24);
            bytes[8] = (byte)(durationSecs >> 16);
            bytes[9] = (byte)(durationSecs >> 8);
            bytes[10] = (byte)(durationSecs);
            this.Bytes = FinishMsg(bytes);
        }
    }
}
