using Calvarex.Common.DeviceAPI;
using Calvarex.Common.ViewModels;

namespace Calvarex.Common.Services
{
    /// <summary>
    /// Voice calls through a unit's connection manager, reported on a PhoneViewModel.
    /// </summary>
    public interface IPhoneService
    {
        PhoneViewModel PhoneViewModel { get; set; }
        ConnectionManager ConnectionManager { get; set; }
        void AnswerCall();
        void DialNumber(string number);
        void HangupPhone();
    }
}
