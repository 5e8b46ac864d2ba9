/*
 * Flashes new firmware onto a SkyNode in stages: it resets the device toward its bootloader,
 * closes the serial stream, reopens it at bootloader speed and hands it to FirmwareUpdater, then
 * waits for the reboot and polls until the device answers again. The updater's PropertyChanged
 * events are mirrored into this operation's properties, and every setter calls ReportProgress, so
 * listeners see each change. connection.Cancel is checked at the start and after the upload, and
 * it is cleared in the finally block. FirmwareUpdateInProgress is also pushed to the connection
 * manager for the whole run.
 */
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Calvarex.Common.SkyNode
{
    public class FirmwareUpdateOperation : OperationReportsProgress
    {
        public string UserFeedback { get { return this.userFeedback; } private set { userFeedback = value; ReportProgress(); } }

        public string StatusLabel { get { return statusLabel; } private set { statusLabel = value; ReportProgress(); } }

        public int WriteProgress { get { return writeProgress; } private set { writeProgress = value; ReportProgress(); } }

        /// <summary>
        /// The flag is also mirrored onto the connection manager. It is set true before the reset
        /// and set false again in the finally block.
        /// </summary>
        public bool FirmwareUpdateInProgress { get { return firmwareUpdateInProgress; } private set { firmwareUpdateInProgress = value; connectionManager.FirmwareUpdateInProgress = value; ReportProgress(); } }

        public bool IsRebooting { get { return isRebooting; } private set { isRebooting = value; ReportProgress(); } }

        private FirmwareFileHandler firmwareFile;
        private string userFeedback;
        private string statusLabel;
        private int writeProgress;
        private bool firmwareUpdateInProgress;
        private bool isRebooting;

        public FirmwareUpdateOperation(FirmwareFileHandler firmwareFile, OperationProgressChanged callback) : base(callback)
        {
            this.firmwareFile = firmwareFile;
        }

        public FirmwareUpdateOperation(FirmwareFileHandler firmwareFile) : base(null)
        {
            this.firmwareFile = firmwareFile;
        }

        protected override bool RunOperation()
        {
            // A cancel raised before anything starts returns success without touching the device.
            // The Cancel flag is not cleared on this path, because the finally block is never
            // reached.
            if(connection.Cancel)
            {
                return true;
            }

            FirmwareUpdateInProgress = true;

            try
            {
                // Try to reset the device into bootloader mode
                ResetConversation resetConv = new ResetConversation();
                // The reset result is ignored and any exception is only logged, so the upload is
                // attempted even if the reset did not go through.
                resetConv.Run(connection);
            }
            catch(Exception e)
            {
                Logger.ErrorEx("Could not reset SkyNode", e);
            }
            // Close the serial connection
            connection.CloseStream(false);

            // Update the firmware
            try
            {
                // The stream given to the updater is opened at the bootloader USB speed, after the
                // normal stream was closed above.
                FirmwareUpdater updater = new FirmwareUpdater(connection.StreamMethods.OpenStream(DeviceConstants.USBSpeed.Bootloader));
                updater.PropertyChanged += Updater_PropertyChanged;

                Stopwatch w = Stopwatch.StartNew();

                // Because CancellationToken.None is passed, the upload itself cannot be cut short
                // by a token. Cancellation is only seen through connection.Cancel, before and
                // after the upload.
                bool success = updater.UpdateFirmware(firmwareFile, CancellationToken.None);

                Logger.Info("Firmware update duration: " + w.Elapsed);

                // On failure the method returns early, but the finally block still clears the
                // progress flags.
                if(!success)
                {
                    Logger.Error(String.Format("Error uploading file {0} for Device {1}.", firmwareFile.Path, connection.Serial));
                    return false;
                }

                // After a cancelled upload, the 30-second reboot wait is skipped and reconnection
                // starts at once.
                if (!connection.Cancel)
                {
                    this.IsRebooting = true;
                    this.UserFeedback = "Rebooting...";
                    this.WriteProgress = 100;
                    // Give the device 30 seconds to reset itself
                    Task.Delay(30 * 1000).Wait();

                    this.IsRebooting = false;
                    this.UserFeedback = "Reconnecting...";
                }
                else
                {
                    this.UserFeedback = "Update Cancelled - Reconnecting...";
                }

                // The reconnect loop makes up to 15 tries one second apart, about 15 seconds in
                // all. The method returns true whether or not the device answered.
                int retry = 0;
                bool reconnected = false;

                // Close the stream to reset the Port
                connection.StreamMethods.CloseStream(false);
                // The port is closed and reopened once before polling. Each try below only queries
                // the target; it does not reopen the stream.
                connection.OpenStream();
                // Try reconnect every 1 second
                do
                {
                    retry++;

                    Task.Delay(1 * 1000).Wait();

                    // A successful query registers this connection with the manager again and ends
                    // the loop.
                    if (connection.QueryTarget())
                    {
                        // Replace the default connection with the new connection
                        connectionManager.SetConnection(connection);
                        reconnected = true;
                    }

                } while (!reconnected && retry < 15);

                return true;
            }
            catch(Exception e)
            {
                // Any exception during the upload or reconnection closes the manager's connection
                // before false is returned.
                Logger.ErrorEx("Error uploading file {0} for Device {1}.", e, firmwareFile.Path, connection.Serial);
                connectionManager.CloseConnection();
                return false;
            }
            finally
            {
                // This block runs on every path once the try has begun. It clears the progress
                // flags. On a cancel it shows "Cancelled", zeroes the progress and resets
                // connection.Cancel, so later operations do not see the flag.
                this.IsRebooting = false;
                this.FirmwareUpdateInProgress = false;
                if (connection.Cancel)
                {
                    this.UserFeedback = "Cancelled";
                    this.WriteProgress = 0;
                    connection.Cancel = false; //reset the flag
                }
                else
                {
                    this.UserFeedback = "";
                }
            }
        }

        /// <summary>
        /// Forwards the updater's feedback, device state and write percentage through the property
        /// setters. As a result, each event raises ReportProgress three times.
        /// </summary>
        private void Updater_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UserFeedback = ((FirmwareUpdater)sender).UserFeedback;
            StatusLabel = ((FirmwareUpdater)sender).DeviceState.ToString();
            WriteProgress = ((FirmwareUpdater)sender).WriteProgress;
        }
    }
}
