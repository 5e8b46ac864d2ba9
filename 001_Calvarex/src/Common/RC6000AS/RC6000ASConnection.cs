/*
 * Handles a connection to an RC6000/AS device over a stream, built on the shared DeviceConnection
 * base. OpenStream replaces any open stream with one opened at the slow USB speed. QueryTarget
 * then runs a device-information conversation on that stream to fill DeviceDetails and decide
 * whether the target is this model. The property setter raises IsOpenChanged, while a successful
 * QueryTarget writes the isOpen field directly.
 */
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;
using System;
using System.IO;

namespace Calvarex.Common.RC6000AS
{
    internal class RC6000ASConnection : DeviceConnection
    {
        private bool isOpen;

        public RC6000ASConnection(Stream stream) : base(stream)
        {
        }

        public override bool IsOpen
        {
            get
            {
                return isOpen;
            }
            set
            {
                // Every assignment raises IsOpenChanged, even when the value stays the same.
                isOpen = value;
                OpenChanged();
            }
        }
        public override event EventHandler IsOpenChanged;

        protected void OpenChanged()
        {
            IsOpenChanged?.Invoke(this, EventArgs.Empty);
        }
        public override void OpenStream()
        {
            // The previous stream is closed before the stream field is overwritten.
            if (IsOpen)
                CloseStream(false);
            stream = StreamMethods.OpenStream(DeviceConstants.USBSpeed.SkyNodeSlow);
        }

        public override bool NegotiateHighSpeed()
        {
            // Reports success without any exchange with the device.
            return true;
        }

        public override bool QueryTarget()
        {
            if (Stream != null)
            {
                try
                {
                    RequestDeviceInformationConversation conv = new RequestDeviceInformationConversation();
                    if (conv.Run(this))
                    {
                        DeviceDetails.ProtocolVersion = conv.ProtocolVersion;
                        DeviceDetails.Firmware = conv.FirmwareVersion;
                        DeviceDetails.Hardware = conv.PartNumberString;
                        DeviceDetails.Serial = conv.Serial.ToString();
                        // Short serials are zero-padded to four characters, so serial 42 becomes
                        // "0042"; longer serials are kept as they are.
                        if (DeviceDetails.Serial.Length < 4)
                            DeviceDetails.Serial = DeviceDetails.Serial.PadLeft(4,'0');
                    }
                    else
                        return false;

                    // Only a part number of exactly "RC6000/AS" is accepted; any other device
                    // makes the query fail, though DeviceDetails already holds its values.
                    if ( DeviceDetails.Hardware != "RC6000/AS")
                    {
                        return false;
                    }
                    Logger.Info("Connection from RC6000 {0}, with Firmware {1}, Hardware {2}, Protocol {3}.",
                        DeviceDetails.Serial,
                        DeviceDetails.Firmware,
                        DeviceDetails.Hardware,
                        DeviceDetails.ProtocolVersion.ToString("X4"));
                    // The field is set rather than the property, so IsOpenChanged is not raised
                    // here.
                    isOpen = true;
                    return true;
                }
                catch (TimeoutException)
                {
                    //No RC6000AS is there.
                    Logger.Info("Did not find a RC6000AS on this Stream ({0})", Stream.GetDescription());
                    return false;
                }
                catch (NotSupportedException)
                {
                    //This is a different DeviceType
                    Logger.Info("Did not find a RC6000AS on this Stream ({0}), NAK received", Stream.GetDescription());
                    return false;
                }
                catch (AggregateException ex)
                {
                    //This will catch our own thrown exceptions from the conversation, or anything we have not accounted for.
                    Logger.Info("Did not find a RC6000AS on this Stream ({0}) due to some errors: {1}.", Stream.GetDescription(), ex.Message);
                    // Each inner message is logged on its own after the summary; exception types
                    // other than the three caught here propagate to the caller.
                    foreach (var e in ex.InnerExceptions)
                    {
                        Logger.Info(e.Message);
                    }
                    return false;
                }

            }
            return false;
        }

        protected override DeviceDetails CreateDefaultDeviceDetails()
        {
            // Only the device type is set, so the other details keep their defaults until a
            // successful QueryTarget.
            return new DeviceDetails() { DeviceType = DeviceConstants.DeviceType.RC6000AS };
        }
    }
}
