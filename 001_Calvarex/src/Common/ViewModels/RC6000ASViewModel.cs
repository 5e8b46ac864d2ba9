using System;
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.RC6000AS;
using static Calvarex.Common.DeviceAPI.DeviceConstants;

namespace Calvarex.Common.ViewModels
{
    /// <summary>
    /// View model of an RC6000/AS display unit: it polls the display configuration, which also
    /// picks up the key presses the unit reports, and writes text and settings to the display.
    /// The unit takes no firmware from here.
    /// </summary>
    public class RC6000ASViewModel : DeviceViewModel
    {
        private byte brightness;
        private CDU_LED_State[] ledState;
        private CDUKeyTypes lastKey;

        public RC6000ASViewModel(string connectionName) : base(connectionName)
        {
        }

        public byte Brightness
        {
            get { return brightness; }
            private set { SetField(ref brightness, value, "Brightness"); }
        }

        /// <summary>
        /// Right-side LEDs [0], left-side LEDs [1].
        /// </summary>
        public CDU_LED_State[] LEDState
        {
            get { return ledState; }
            private set { ledState = value; NotifyPropertyChanged("LEDState"); }
        }

        public CDUKeyTypes LastKey
        {
            get { return lastKey; }
            private set { lastKey = value; NotifyPropertyChanged("LastKey"); }
        }

        private RC6000ASConnectionManager Manager
        {
            get { return (RC6000ASConnectionManager)DeviceConnectionManager; }
        }

        public override void SetConnectionManager(ConnectionManager model)
        {
            if (!(model is RC6000ASConnectionManager))
                throw new ArgumentException("Model must be of type RC6000ASConnectionManager", "model");

            base.SetConnectionManager(model);
            model.RegisterForNotifications(typeof(CDUKeyNotification), n => LastKey = ((CDUKeyNotification)n).Key);
            Manager.SetupKeyEvents(true);
            model.AddToRepeatedTasks(new CDUOperation(CDUCommand.DisplayConfiguration(0, CDU_LED_State.LED_NO_CHANGE, CDU_LED_State.LED_NO_CHANGE), ConfigurationCallback), 500);
        }

        public void UpdateDisplay(byte row, byte column, string text)
        {
            Manager.UpdateDisplay(row, column, text);
        }

        public void ConfigureDisplay(byte brightness, CDU_LED_State right, CDU_LED_State left)
        {
            Manager.ConfigureDisplay(brightness, right, left, ConfigurationCallback);
        }

        private void ConfigurationCallback(Operation operation)
        {
            CDUOperation op = (CDUOperation)operation;
            if (op.Result && op.LEDState != null)
            {
                Brightness = op.Brightness;
                LEDState = op.LEDState;
            }
        }

        public override void UpdateFirmware()
        {
            FeedbackMessage = "The RC6000/AS takes no firmware update here.";
        }

        public override FileValid ValidateFirmwareFile(out string message)
        {
            message = "The RC6000/AS takes no firmware update here.";
            return FileValid.Error;
        }
    }
}
