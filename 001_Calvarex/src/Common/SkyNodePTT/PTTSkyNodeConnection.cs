/*
 * Connects to a push-to-talk SkyNode over a Stream opened at the slow SkyNode USB speed.
 * QueryTarget identifies the device in a fixed order: a device information conversation fills
 * DeviceDetails, the part number is checked against the accepted push-to-talk models, and then a
 * serial conversation supplies the modem IMEI. The connection is marked open only after every step
 * succeeds; a failed step, a timeout, a NAK or an aggregated error returns false, and the three
 * exception cases are logged.
 */
using System;
using System.IO;
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.NewSkyNode;
using Calvarex.Common.Utilities;

namespace Calvarex.Common.SkyNodePTT
{
    public class PTTSkyNodeConnection : NewSkyNodeConnection
    {
        public PTTSkyNodeConnection(Stream stream) : base(stream)
        {
        }

        public override void OpenStream()
        {
            if (IsOpen)
            {
                // An open stream is closed before a new one replaces it in the stream field.
                CloseStream(false);
            }

            stream = StreamMethods.OpenStream(DeviceConstants.USBSpeed.SkyNodeSlow);
        }

        public override bool QueryTarget()
        {
            if (Stream != null)
            {
                try
                {
                    RequestDeviceInformationConversation RequestDeviceInfo = new RequestDeviceInformationConversation();
                    if (!RequestDeviceInfo.Run(this))
                    {
                        return false;
                    }
                    DeviceDetails.ProtocolVersion = RequestDeviceInfo.ProtocolVersion;
                    DeviceDetails.Firmware = RequestDeviceInfo.FirmwareVersion;
                    DeviceDetails.Hardware = RequestDeviceInfo.PartNumberString;
                    DeviceDetails.Serial = RequestDeviceInfo.Serial.ToString();

                    // Pads the serial to four digits, so serial 7 becomes "0007".
                    if (DeviceDetails.Serial.Length < 4)
                    {
                       DeviceDetails.Serial = DeviceDetails.Serial.PadLeft(4, '0');
                    }

                    // Only these three part numbers are accepted; any other device is rejected
                    // before its IMEI is requested.
                    if (DeviceDetails.Hardware != "S200-012P" &&
                        DeviceDetails.Hardware != "S200-P12" &&
                        DeviceDetails.Hardware != "S200-P13")
                    {
                        return false;
                    }

                    // "S200-012P" is reported as "S200-P12", so later code sees one name for both.
                    if (DeviceDetails.Hardware == "S200-012P")
                    {
                        DeviceDetails.Hardware = "S200-P12";
                    }

                    GetSerialConversation serialConversation = new GetSerialConversation();
                    if (!serialConversation.Run(this))
                    {
                        return false;
                    }

                    // The IMEI comes from a second conversation that runs only after the model
                    // check passes.
                    imei = serialConversation.ModemIMEI;

                    Logger.Info(
                        "Connection from PTTSkyNode {0}, with Firmware {1}, Hardware {2}, Protocol {3}.",
                        DeviceDetails.Serial,
                        DeviceDetails.Firmware,
                        DeviceDetails.Hardware,
                        DeviceDetails.ProtocolVersion.ToString("X4"));

                    // isOpen is set only here, after every identification step has passed.
                    isOpen = true;
                    return true;

                }
                catch (TimeoutException)
                {
                    // A timeout means nothing answered the identification requests on this stream.
                    Logger.Info(
                        "Did not find a PTTSkyNode on this Stream ({0})",
                        Stream.GetDescription());
                    return false;
                }
                catch (NotSupportedException)
                {

                    // NotSupportedException is treated as a NAK from the device.
                    Logger.Info(
                        "Did not find a PTTSkyNode on this Stream ({0}), NAK received",
                        Stream.GetDescription());
                    return false;
                }
                catch (AggregateException e)
                {
                    Logger.Info(
                        "Did not find a PTTSkyNode on this Stream ({0}) due to some errors: {1}.",
                        Stream.GetDescription(),
                        e.Message);
                    // Each inner exception's message is logged on its own line after the summary.
                    foreach (Exception innerE in e.InnerExceptions)
                    {
                        Logger.Info(
                            innerE.Message);
                    }
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        protected override DeviceDetails CreateDefaultDeviceDetails()
        {
            // Device details created by this connection default to the PTTSkyNode type.
            return new DeviceDetails
            {
                DeviceType = DeviceConstants.DeviceType.PTTSkyNode
            };
        }
    }
}
