/*
 * Identifies a SkyNode on an open stream and records what it reports in a shared SkyNodeDetails
 * stored as DeviceDetails. QueryTarget runs conversations in order: protocol version, then serial
 * and firmware, then the newer device information query. It accepts the device only if the
 * resulting hardware string is in a fixed list, and then sets IsOpen, which raises IsOpenChanged.
 * Timeouts, NAKs (NotSupportedException) and aggregate errors are logged and reported as false.
 * IMEI and FirmwarePOTS are read straight through from DeviceDetails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.IO;

using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;


namespace Calvarex.Common.SkyNode
{
    public class SkyNodeConnection : DeviceConnection
    {
        private bool isOpen;

        /// <summary>
        /// Hardware identifiers accepted by QueryTarget, compared by exact string match.
        /// </summary>
        readonly List<string> skynodeHardware = new List<string>()
        {
            "S200-000", "S200-001", "S200-002", "S200-003",
            "S200-010", "S200-011", "S200-021", "S100",
            "S100-001", "G100-001"
        };

        /// <summary>
        /// SkyNode typed version of DeviceConnection constructor.
        /// </summary>
        public SkyNodeConnection(Stream stream) : base(stream)
        {

        }

        public SkyNodeConnection(Stream stream, SkyNodeDetails details)
            : base(stream, details)
        {
        }

        /// <summary>
        /// The setter raises IsOpenChanged on every assignment, even when the value is unchanged.
        /// </summary>
        public override bool IsOpen
        {
            get
            {
                return isOpen;
            }
            set
            {
                isOpen = value;
                OpenChanged();
            }
        }



        public string IMEI
        {
            get
            {
                return (this.DeviceDetails as SkyNodeDetails)?.IMEI;
            }
        }


        public string FirmwarePOTS
        {
            get
            {
                return (this.DeviceDetails as SkyNodeDetails)?.FirmwarePOTS;
            }
        }


        public override event EventHandler IsOpenChanged;

        protected void OpenChanged()
        {
            if (IsOpenChanged != null)
                IsOpenChanged(this, EventArgs.Empty);
        }

        public override void OpenStream()
        {
            stream = StreamMethods.OpenStream(DeviceConstants.USBSpeed.SkyNodeSlow);
        }

        public override bool QueryTarget()
        {
            if (Stream == null)
                return false;

            try
            {
                RequestProtocolVersionConversation versionConv = new RequestProtocolVersionConversation();
                if (!versionConv.Run(this))
                    return false;

                // If we're here, then we successfully found a SkyNode on the Stream
                // so create the SkyNodeDetails object
                SkyNodeDetails details =
                    DeviceDetails as SkyNodeDetails;

                // Details passed to the constructor are reused and updated in place. A new object
                // is created only when none of the SkyNode type exists.
                if (details == null)
                {
                    details = new SkyNodeDetails();
                    this.DeviceDetails = details;
                }

                details.ProtocolVersion = versionConv.ProtocolVersion;

                // Now get the appropriate serial number
                GetSerialConversation serialConv = new GetSerialConversation();
                if (!serialConv.Run(this))
                    return false;

                if (serialConv.Serial == null)
                    return false;

                // Restore the leading zero that the device is missing
                details.Serial = serialConv.Serial.Length == 4 ? "0" + serialConv.Serial : serialConv.Serial;
                details.Firmware = serialConv.Firmware;
                details.Hardware = serialConv.Hardware;


                try
                {
                    // If we haven't bailed already, we're safe to assume there's a newer API to check
                    if (details.ProtocolVersion != 5)
                    {
                        Logger.Warn(String.Format("Device reporting protocol version {0}, ", details.ProtocolVersion) +
                            "but supports new API commands.");
                        details.ProtocolVersion = 5;
                    }

                    RequestDeviceInformationConversation devInfoConv =
                        new RequestDeviceInformationConversation();
                    if (devInfoConv.Run(this))
                    {
                        // When the newer query succeeds, its serial, firmware and part number
                        // replace the values from the serial conversation, including the padded
                        // serial.
                        details.Serial = devInfoConv.Serial.ToString();
                        details.Firmware = devInfoConv.FirmwareVersion;
                        details.Hardware = devInfoConv.PartNumberString;
                    }
                }
                catch (NotSupportedException)
                {
                    // We detected a 0.0.5 ProtocolVersion but got a NAK
                    // Something's not quite right here...fallback
                    if (details.ProtocolVersion == 5)
                    {
                        Logger.Warn("Device reporting protocol version 5, but does not support new API.");
                        details.ProtocolVersion = 3;
                        Logger.Warn("Downgrading protocol version to " +
                            String.Format("{0}.", details.ProtocolVersion));
                    }
                }

                // This check runs after Hardware may have been replaced by PartNumberString, so
                // the list must match whichever source set it last. A mismatch returns before
                // IsOpen is set.
                if (!this.skynodeHardware.Contains(this.DeviceDetails.Hardware))
                    return false;

                // These three fields come only from the serial conversation, whether or not the
                // newer query ran.
                details.FirmwarePOTS = serialConv.FirmwareMCU3;
                details.IMEI = serialConv.ModemIMEI;
                details.ModemFirmware = serialConv.ModemFirmware;

                // The protocol version is logged as four hex digits, for example 5 as "0005".
                Logger.Info("Connection from SkyNode {0}, with Serial {1}, Firmware {2}, Protocol Version {3}",
                    this.DeviceDetails.Hardware, this.DeviceDetails.Serial,
                    this.DeviceDetails.Firmware, this.DeviceDetails.ProtocolVersion.ToString("X4"));

                this.IsOpen = true;

                return true;
            }
            catch (TimeoutException e)
            {
                Logger.Info("Did not find a SkyNode on this Stream ({0}), Timed Out: {1}",
                    Stream.GetDescription(), e.Message);
                return false;
            }
            catch (NotSupportedException e)
            {
                Logger.Info("Did not find a SkyNode on this Stream ({0}), NAK Received: {1}",
                    Stream.GetDescription(), e.Message);
                return false;
            }
            catch (AggregateException e)
            {
                Logger.Info("Did not find a SkyNode on this Stream ({0}) due to some errors: {1}.",
                    Stream.GetDescription(), e.Message);

                foreach (Exception ex in e.InnerExceptions)
                    Logger.Info(ex.Message);

                return false;
            }
        }

        /// <summary>
        /// Reports success without sending anything, so the connection stays at the slow speed
        /// opened by OpenStream.
        /// </summary>
        public override bool NegotiateHighSpeed()
        {
            // bypass for skynode
            return true;
        }

        protected override DeviceDetails CreateDefaultDeviceDetails()
        {
            // Return an empty SkyNode typed device details
            return new SkyNodeDetails();
        }

    }

}
