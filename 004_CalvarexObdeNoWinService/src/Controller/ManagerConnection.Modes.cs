namespace Calvarex.ObdeNo.WinService.Controller
{
    /// <summary>
    /// The contract operations the first handlers left out. ROSE values are the readout the
    /// ROSEUpdate callback carries; the unit's frame protocol has no menu mode, so the menu-mode
    /// calls are answered through MenuModeMessages without reaching the unit.
    /// </summary>
    public partial class ManagerConnection
    {
        public void CancelObdeNoOperation(string serial)
        {
            Cancel(serial);
        }

        public void SetROSEMode(string serial, bool enabled)
        {
            if (enabled)
            {
                GetReadout(serial);
            }
        }

        public void SetMenuMode(string serial, bool enabled)
        {
            Callback.MenuModeMessages(serial, "Menu mode is not available: the ObdeNo protocol has no menu mode.");
        }

        public void SendMenuModeMessage(string serial, string message)
        {
            Callback.MenuModeMessages(serial, "Menu mode is not available: the ObdeNo protocol has no menu mode.");
        }
    }
}
