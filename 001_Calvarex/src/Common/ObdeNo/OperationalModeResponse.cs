using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.ObdeNo
{
    /// <summary>
    /// Reply to OperationalModeCommand. Payload: the logging mode now in force, then the seconds
    /// left in it, four bytes big-endian.
    /// </summary>
    public class OperationalModeResponse : Response
    {
        public OperationalModeResponse(byte[] bytes) : base(bytes)
        {
            LoggingMode = (DeviceConstants.LoggingMode)Payload[0];
            DurationSecs = (int)ReadNumber(1, 4);
        }

        public DeviceConstants.LoggingMode LoggingMode { get; private set; }
        public int DurationSecs { get; private set; }
    }
}
