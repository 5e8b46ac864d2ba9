using System;
using System.IO;
using Calvarex.Common.DeviceAPI;
using static Calvarex.Common.DeviceAPI.DeviceConstants;
using Calvarex.Common.Utilities;
using Calvarex.Common.LFA;

namespace Calvarex.Common.NewSkyNode
{
    /// <summary>
    /// Encapsulates a serial port connection to the target device.
    /// </summary>
    public class NewSkyNodeConnection : DeviceConnection
    {
        /// <summary>
        /// The current status of the connection
        /// </summary>
        public override bool IsOpen
        {
            get{return isOpen;}
            // Every assignment raises IsOpenChanged, even when the value is unchanged.
            set
            {
                isOpen = value;
                OpenChanged();
            }
        }

        protected bool isOpen = false;

        protected string imei = "Unknown";
        /// <summary>
        /// Device Serial Number
        /// </summary>
        public string IMEI { get { return imei; } }

        /// <summary>
        /// Event that fires when IsOpen Changes
        /// </summary>
        public override event EventHandler IsOpenChanged;


        /// <summary>
        /// Notify Observers that openness has changed
        /// </summary>
        protected void OpenChanged()
        {
            IsOpenChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Initialize the connection class to use the given Stream Object.  
        /// </summary>
        /// <param name="stream"></param>
        public NewSkyNodeConnection(Stream stream) : base(stream, null)
        { }
        
        /// <summary>
        /// Method to open a stream to the target device.
        /// Operates based on platform-specific implementations of
        /// StreamMethods.
        /// </summary>
        public override void OpenStream()
        {
            // Close any existing stream first so that reopening at the slow speed starts clean.
            if (IsOpen)
            {
                CloseStream(false);
            }

            stream = StreamMethods.OpenStream(USBSpeed.SkyNodeSlow);

        }


        /// <summary>
        /// Verify communications with the target at a higher baude
        /// </summary>
        /// <returns></returns>
        public override bool NegotiateHighSpeed()
        {
            // Protocol versions below 0x0104 keep the slow link and report success without
            // changing the rate.
            if (ProtocolVersion < 0x0104)
            {
                return true;
            }

            // Version 0x0107 and later try USBSpeed.Super (1200000 baud); 0x0104 to 0x0106 try
            // USBSpeed.High (921600).
            USBSpeed usbSpeed = ProtocolVersion >= 0x0107 ? USBSpeed.Super : USBSpeed.High;


            SetBaudRateConversation setBaudRate = new SetBaudRateConversation(usbSpeed);
            setBaudRate.Run(this);

            // Now the new way for the NewSkyNode
            StreamMethods.CloseStream(false);
            // The port has to be reopened at the new speed before QueryTarget can check that the
            // device still answers.
            stream = StreamMethods.OpenStream(usbSpeed);

            if (QueryTarget()) { return true; }

            // Now go back thru the old way for the NewSkyNode
            StreamMethods.CloseStream(false);
            // If the device does not answer at the higher rate, fall back to the slow speed and
            // try again. Throws IOException only when both attempts fail.
            stream = StreamMethods.OpenStream(USBSpeed.SkyNodeSlow);
            if (QueryTarget()) { return true; }

            // Failure
            Logger.Error("Could not connect to Device - possible device disconnection");
            throw new IOException("Failure negotiating speed");
        }

        /// <summary>
        /// Determine whether the target device is of an appropriate type.
        /// If this is a connection to a NewSkyNode, this method will Identify the device and 
        /// read its modem IMEI.
        /// </summary>
        /// <returns>true if this device is supported, false otherwise</returns>
        public override bool QueryTarget()
        {
            if (Stream == null)
            {
                return false;
            }
            try
            {
                RequestDeviceInformationConversation identify = new RequestDeviceInformationConversation();
                if (!identify.Run(this)) { return false; }
                DeviceDetails.ProtocolVersion = identify.ProtocolVersion;
                DeviceDetails.Firmware = identify.FirmwareVersion;
                DeviceDetails.Hardware = identify.PartNumberString;
                DeviceDetails.Serial = identify.Serial.ToString();
                // Serials shorter than four digits are zero-padded, so 42 becomes "0042".
                if (DeviceDetails.Serial.Length < 4) { DeviceDetails.Serial = DeviceDetails.Serial.PadLeft(4, '0'); }

                // Only hardware reporting part number "S200-012" is accepted. Any other device
                // fails the query before the IMEI is read.
                if (DeviceDetails.Hardware != "S200-012")
                {
                    return false;
                }

                GetSerialConversation serialConversation = new GetSerialConversation();
                if (!serialConversation.Run(this))
                {
                    return false;
                }

                imei = serialConversation.ModemIMEI;

                Logger.Info("Connection from NewSkyNode {0}, with Firmware {1}, Hardware {2}, Protocol {3}.",
                    DeviceDetails.Serial,
                    DeviceDetails.Firmware,
                    DeviceDetails.Hardware,
                    DeviceDetails.ProtocolVersion.ToString("X4"));

                /* 
                 * If the Device Identity is correct, the connection is 
                 * already open and nothing extra needs to be done. 
                 */
                isOpen = true;
                // Sets the field directly, so IsOpenChanged is not raised here.
                return true;
            }
            catch (TimeoutException)
            {
                Logger.Info("Did not find a NewSkyNode on this Stream ({0})",
                    Stream.GetDescription());
                return false;
            }
            catch (NotSupportedException)
            {
                Logger.Info("Did not find a NewSkyNode on this Stream ({0}), NAK received",
                    Stream.GetDescription());
                return false;
            }
            catch(AggregateException e)
            {
                Logger.Info("Did not find a NewSkyNode on this Stream ({0}) due to some errors: {1}.",
                    Stream.GetDescription(), e.Message);
                foreach (Exception eachE in e.InnerExceptions)
                {
                    Logger.Info(eachE.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// In some cases, this might be an unknown.  Start with minimal information and use 
        /// commands to discover device details, such as build, etc.
        /// </summary>
        protected override DeviceDetails CreateDefaultDeviceDetails()
        {
            return new DeviceDetails
            {
                DeviceType = DeviceConstants.DeviceType.NewSkyNode
            };
        }
    }
}
