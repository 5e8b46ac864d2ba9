using Calvarex.Common.ViewModels;
using System;

namespace Calvarex.Common.DeviceAPI
{
    /// <summary>
    /// Cached device identity whose change events DeviceConnection forwards. Firmware and Hardware
    /// start empty rather than null, and ProtocolVersion starts at 0x100.
    /// </summary>
    [Serializable]
    public class DeviceDetails : ViewModelBase
    {
        /// <summary>
        /// The type of connection that is used to communicate with the device.
        /// Can be set to NotConnected during Draw Step.
        /// </summary>
        public DeviceConstants.ConnectionMethod ConnectionMethod { get; set; }

        /// <summary>
        /// The device serial. Cached value.
        /// </summary>
        public string Serial { get; set; }

        /// <summary>
        /// Device type. Determined during opening / connecting / negotiation process.
        /// </summary>
        public virtual DeviceConstants.DeviceType DeviceType { get; set; }

        /// <summary>
        /// Firmware version running on device. Cached value.
        /// </summary>
        public string Firmware { get; set; } = String.Empty;

        /// <summary>
        /// What hardware revision this device is. Cached value.
        /// </summary>
        public string Hardware { get; set; } = String.Empty;

        /// <summary>
        /// What protocol version this device supports. Determined by conversation Request Protocol Version. Used internally to determine what commands can be sent.
        /// </summary>
        public UInt16 ProtocolVersion { get; set; } = 0x100;
    }
}
