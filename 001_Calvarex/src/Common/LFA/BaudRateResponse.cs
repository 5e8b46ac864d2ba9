using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.LFA
{
    /// <summary>
    /// Reply to BaudRateCommand. Payload: the speed now set, coded as in the command (0 slow, 1 high, 2 super).
    /// </summary>
    public class BaudRateResponse : Response
    {
        public BaudRateResponse(byte[] bytes) : base(bytes)
        {
            switch (Payload[0])
            {
                case 0x01:
                    Speed = DeviceConstants.USBSpeed.High;
                    break;
                case 0x02:
                    Speed = DeviceConstants.USBSpeed.Super;
                    break;
                default:
                    Speed = DeviceConstants.USBSpeed.Slow;
                    break;
            }
        }

        public DeviceConstants.USBSpeed Speed { get; private set; }
    }
}
