using System.IO.Ports;

namespace Calvarex.UI.ViewModels
{
    /// <summary>
    /// Backs the COM port selection window: the port list is refreshed on demand and a chosen port
    /// is stored only through GetSelectedComPort.
    /// </summary>
    public class SelectComPortViewModel : ViewModelBase
    {
        private string feedback;
        private string[] availableComPorts;
        private string comPort;

        public string Feedback
        {
            get {return feedback;}
            private set
            {
                feedback = value;
                NotifyPropertyChanged("Feedback");
            }
        }

        public string[] AvailableComPorts
        {
            get { return availableComPorts; }
            private set
            {
                availableComPorts = value;
                NotifyPropertyChanged("AvailableComPorts");
            }
        }

        public string ComPort
        {
            get { return comPort; }
        }


        public SelectComPortViewModel()
        {
        }

        //returns true if a com port has successfully been selected and stored 
        public bool GetSelectedComPort(object selectedItem)
        {
            // Anything that is not a string, including no selection, leaves ComPort null and sets
            // the feedback message instead.
            comPort = selectedItem as string;
            if (comPort != null) //if item selected then success
                return true;

            Feedback = "Please select a COM port";//input error
            return false;
        }

        //Get all of the active com ports and store them in the array ready to populate the combo box
        public void UpdateComPortList()
        {
            // Takes a fresh snapshot of the port names each call; assigning the property raises
            // the change so the combo box rebinds.
            AvailableComPorts = SerialPort.GetPortNames();
        }
    }
}
