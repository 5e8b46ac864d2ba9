// Device library example: opens a stream to a unit (a stand-in), identifies it through
// CalbefenDeviceConnectionFactory, gets its manager and view model (the display unit: its manager
// alone), and prints what it reads.
// Usage: mono DeviceExample.exe [newskynode|ptt|rc6000as]
using System;
using System.IO;
using System.Threading;
using Calvarex.Common;
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.NewSkyNode;
using Calvarex.Common.RC6000AS;
using Calvarex.Common.Testing;
using Calvarex.Common.ViewModels;

namespace DeviceExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The default is newskynode, and any argument other than rc6000as or ptt also picks
            // the phonebook test stream.
            string unit = args.Length > 0 ? args[0] : "newskynode";
            Stream stream = unit == "rc6000as" ? new RC6000ASTestStream()
                : unit == "ptt" ? new PTTSkyNodeTestStream()
                : (Stream)new NewSkyNodePhonebookTestStream();

            // A null result means nothing on the stream identified as a unit, and the program
            // exits with code 1.
            DeviceConnection connection = CalbefenDeviceConnectionFactory.GetDeviceConnection(stream);
            if (connection == null)
            {
                Console.WriteLine("No unit answered.");
                return 1;
            }
            Console.WriteLine("Found {0}: serial {1}, hardware {2}, firmware {3}", connection.DeviceType, connection.Serial, connection.Hardware, connection.Firmware);

            ConnectionManager manager = ConnectionManagerFactory.GetConnectionManager(connection);
            // The manager gets the connection before any of its calls or the view model use it.
            manager.SetConnection(connection);
            if (manager is RC6000ASConnectionManager display)
            {
                // The display unit gets no view model: its manager's own calls read it.
                var configured = new ManualResetEvent(false);
                // The lambda prints the brightness and LED states of the operation the manager
                // passes back. It then releases the wait below.
                display.ConfigureDisplay(0, DeviceConstants.CDU_LED_State.LED_NO_CHANGE, DeviceConstants.CDU_LED_State.LED_NO_CHANGE, o =>
                {
                    var configuration = (CDUOperation)o;
                    Console.WriteLine("Display brightness: {0}; LEDs: {1}", configuration.Brightness, string.Join(", ", configuration.LEDState));
                    configured.Set();
                });
                // The wait is capped at five seconds. If no callback arrives in time, the
                // connection closes without printing, and the program still returns 0.
                configured.WaitOne(5000);
                display.CloseConnection();
                return 0;
            }
            // The unit argument is passed through as typed, together with the manager.
            DeviceViewModel viewModel = DeviceViewModelFactory.GetConnectionManagerViewModel(manager, unit);
            Console.WriteLine("Manager {0}, view model {1}", manager.GetType().Name, viewModel.GetType().Name);

            // This is a fixed wait, so the printed status is whatever the reads have filled in by
            // then.
            Thread.Sleep(1500);     // the view model's repeated reads run meanwhile
            if (viewModel is NewSkyNodeViewModel newSkyNode)
                Console.WriteLine("Mode: {0}; GPS: {1}; satcom: {2}", newSkyNode.OpMode, newSkyNode.GpsStatus, newSkyNode.SatComStatus);
            if (viewModel is PTTSkyNodeViewModel ptt)
                Console.WriteLine("PTT mode: {0}; GPS: {1}; satcom: {2}", ptt.Mode, ptt.GpsStatus, ptt.SatComStatus);
            // The phonebook is printed only when the manager is a NewSkyNodeConnectionManager or
            // derives from one.
            if (manager is NewSkyNodeConnectionManager phoneBookHolder)
                foreach (var entry in phoneBookHolder.GetPhonebookEntries())
                    Console.WriteLine("Phonebook entry: {0}, {1}", entry.Name, entry.PhoneNumber);

            // Non-display units are released through the view model, while the display branch
            // closes its manager's connection directly.
            viewModel.DisconnectDevice();
            return 0;
        }
    }
}
