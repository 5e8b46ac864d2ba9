/*
 * Asks the device to switch to a USB speed. After the reply, Speed is replaced with the speed the
 * device reports, so callers read the rate actually returned.
 */
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;
using System;

namespace Calvarex.Common.LFA
{
    ///<summary>
    ///Switches the ObdeNo to the given speed.
    ///</summary>
    public class SetBaudRateConversation : ConversationBase
    {
        private DeviceConstants.USBSpeed speed;

        public SetBaudRateConversation(DeviceConstants.USBSpeed speed)
        {
            this.speed = speed;
        }


        public DeviceConstants.USBSpeed Speed
        {
            get
            {
                return speed;
            }
        }

        protected override bool RunConversation()
        {
            Logger.Info("Switching ObdeNo to {0} Speed.", speed.ToString());
            this.IssueCommand(new BaudRateCommand(speed));
            this.WaitForResponse(2000);
            BaudRateResponse brr = Response as BaudRateResponse;
            // A missing reply, or a reply of the wrong type, throws rather than returning false.
            if (brr == null)
            {
                throw new Exception("No response received to reset.");
            }
            this.speed = brr.Speed;
            return true;
        }
    }
}
