using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Timers;
using Calvarex.ObdeNo.Win.ServiceController;
using Calvarex.ObdeNo.Win.Settings;
using Newtonsoft.Json;
using ObdeNo.IMUCalibration;
using UnitDetails = Calvarex.ObdeNo.DaldaTix.ObdeNoDetails;

namespace Calvarex.ObdeNo.WinClient.Service
{
    /// <summary>
    /// The client's link to the base-station service: a WCF duplex session on IControllerDuplex
    /// (the "ObdeNoBaseStation" client endpoint of the App.config). Commands are forwarded as they
    /// are; the service's callbacks are raised as events on WCF's threads, and handlers that touch
    /// the UI marshal to it themselves.
    /// </summary>
    public sealed class ControlInterface
    {
        public static ControlInterface Instance { get; } = new ControlInterface();

        public event ObdeNoDetailsEventHandler ObdeNoDetails;
        public event ReadoutReceivedEventHandler ObdeNoReadoutReceived;
        public event CalibrationStateChangedEventHandler CalibrationStateChanged;
        public event ServiceSettingsEventHandler ServiceSettings;

        private IControllerDuplex mChannel;
        // The service keeps a session only while it is used.
        private readonly Timer mKeepAlive = new Timer(30000);

        private ControlInterface()
        {
            mKeepAlive.Elapsed += (sender, e) => mChannel.KeepAlive();
        }

        /// <summary>Opens the session; the service sends unit details from then on.</summary>
        public void Connect(string endpointName = "ObdeNoBaseStation")
        {
            // The endpoint is read from the .config file itself at each connect, rather than by name
            // in the factory: Mono resolves a configured contract by loading every type of every
            // loaded assembly.
            var file = new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
            var config = ServiceModelSectionGroup.GetSectionGroup(ConfigurationManager.OpenMappedExeConfiguration(file, ConfigurationUserLevel.None));
            var endpoint = config.Client.Endpoints.Cast<ChannelEndpointElement>().First(e => e.Name == endpointName);
            var factory = new DuplexChannelFactory<IControllerDuplex>(new InstanceContext(new Callback(this)),
                new NetTcpBinding(endpoint.BindingConfiguration), new EndpointAddress(endpoint.Address));
            mChannel = factory.CreateChannel();
            ((ICommunicationObject)mChannel).Open();
            mKeepAlive.Start();
        }

        public void GetServiceSettings() { mChannel.GetServiceSettings(); }
        public void UpdateServiceSettings(BaseStationSettings settings) { mChannel.UpdateServiceSettings(BaseStationSettings.Serialize(settings)); }
        public void GetAllObdeNoDetails() { mChannel.GetAllObdeNoDetails(); }
        public void SetAutoMode(string serial, bool enabled) { mChannel.SetAutoMode(serial, enabled); }
        public void SetMaintenanceMode(string serial, bool enabled) { mChannel.SetMaintenanceMode(serial, enabled); }
        public void UploadFile(string serial, string filename, byte[] contents) { mChannel.UploadFile(serial, filename, contents); }
        public void QueueFirmwareOrConfig(string serial, string filename, byte[] bytes) { mChannel.QueueFirmwareOrConfig(serial, filename, bytes); }
        public void DequeueFirmwareOrConfig(string serial, string filename) { mChannel.DequeueFirmwareOrConfig(serial, filename); }
        public void DeleteAllLogs(string serial) { mChannel.DeleteAllLogs(serial); }
        public void DownloadAllLogs(string serial) { mChannel.DownloadAllLogs(serial); }
        public void DownloadTraceLogs(string serial, string path) { mChannel.DownloadTraceLogs(serial, path); }
        public void DisconnectObdeNo(string serial) { mChannel.DisconnectObdeNo(serial); }
        public void GetReadout(string serial) { mChannel.GetReadout(serial); }
        public void Cancel(string serial) { mChannel.Cancel(serial); }
        public void CheckCalibrationPreconditions(string serial) { mChannel.CheckCalibrationPreconditions(serial); }
        public void GetGPSFix(string serial) { mChannel.GetGPSFix(serial); }
        public void GetCalibrationPoints(string serial) { mChannel.GetCalibrationPoints(serial); }
        public void FinishCalibrationCollection(string serial) { mChannel.FinishCalibrationCollection(serial); }
        public void ApplyCalibration(string serial) { mChannel.ApplyCalibration(serial); }
        public void DoneCalibration(string serial) { mChannel.DoneCalibration(serial); }

        /// <summary>
        /// What the service sends back. Not bound to the caller's synchronization context, so it
        /// needs no WPF dispatcher.
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        private class Callback : IControllerDuplexCallback
        {
            private readonly ControlInterface mOwner;

            public Callback(ControlInterface owner)
            {
                mOwner = owner;
            }

            public void ObdeNoDetails(List<string> obdenoDetails)
            {
                mOwner.ObdeNoDetails?.Invoke(mOwner, new ObdeNoDetailsEventArgs(obdenoDetails.Select(JsonConvert.DeserializeObject<UnitDetails>).ToList()));
            }

            public void ROSEUpdate(string serial, string ROSEValues)
            {
                mOwner.ObdeNoReadoutReceived?.Invoke(mOwner, new ReadoutEventArgs { Serial = serial, Readout = ROSEValues });
            }

            public void CalibrationStateChange(string serial, CalibrationStates state, string message)
            {
                mOwner.CalibrationStateChanged?.Invoke(mOwner, new CalibrationStateChangedEventArgs(serial, state, message));
            }

            public void ServiceSettings(string settings)
            {
                mOwner.ServiceSettings?.Invoke(mOwner, new ServiceSettingsEventArgs(BaseStationSettings.Deserialize(settings)));
            }

            // Nothing in the client reads these.
            public void Message(MessageType msgType, string message) { }
            public void ServiceStatus(string Status) { }
            public void ProgressUpdate(string taskKey, string TaskLabel, int currentProgress, int maxProgress) { }
            public void MenuModeMessages(string serial, string messages) { }
        }
    }
}
