/*
 * Turns a digital input's pin level into an enabled or disabled state and a readable label for
 * binding. The level is held as a nullable bool where null means unknown, and enabledHigh selects
 * whether a high level or a low level counts as enabled.
 */
namespace Calvarex.Common.ViewModels
{
    /// <summary>
    /// Inputs are low or high all the time, so convert the level into an enabled state based on the low or high design.
    /// </summary>
    public class InputIndicator : Calvarex.Common.ViewModels.ViewModelBase
    {
        public string InputName
        {
            get
            {
                return inputName;
            }
        }

        public int Pin
        {
            get
            {
                return pin;
            }
        }
        public bool? State
        {
            get
            {
                return state;
            }
            set
            {
                state = value;
                // StateLabel and IsEnabled are derived from state, so their notifications are
                // raised along with State's.
                NotifyPropertyChanged("State");
                NotifyPropertyChanged("StateLabel");
                NotifyPropertyChanged("IsEnabled");
            }
        }

        public bool? IsEnabled
        {
            get
            {
                // The lifted comparison yields a plain bool, false when state is null; with
                // enabledHigh false, state false gives true, so a grounded pin reads as enabled.
                return enabledHigh == state;
            }

        }
        public string StateLabel
        {
            get
            {
                // Handled first so an unknown level gets its own message rather than reading as
                // disabled.
                if (state == null)
                {
                    return "Status of " + inputName + " is unknown.";
                }

                string s = (bool)IsEnabled ? "enabled" : "disabled";
                if (state == false)
                {
                    return "Pin is ground (0), indicating that " + inputName + " is " + s + ".";
                }
                else
                {
                    return "Pin is open circuit (1), indicating that " + inputName + " is " + s + ".";
                }
            }
        }
        #region Private fields

        private string inputName;
        private int pin;
        private bool? state;
        private bool enabledHigh;
        #endregion
        #region Constructor
        public InputIndicator(string name, int pin, bool? state = null, bool enabledHigh = false)
        {
            this.inputName = name;
            this.state = state;
            this.pin = pin;
            this.enabledHigh = enabledHigh;
        }
        #endregion
    }
}
