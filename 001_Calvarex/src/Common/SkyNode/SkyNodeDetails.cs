/*
 * Holds SkyNode-specific device details on top of DeviceDetails, defaulting the device type to
 * SkyNode and the POTS firmware and IMEI strings to empty.
 */
using System;
using Calvarex.Common.DeviceAPI;
using Calvarex.Common.Utilities;

namespace Calvarex.Common.SkyNode
{
    [Serializable]
    public class SkyNodeDetails : DeviceDetails
    {
        public override DeviceConstants.DeviceType DeviceType { get; set; } = DeviceConstants.DeviceType.SkyNode;
        public string FirmwarePOTS { get; set; } = string.Empty;
        public string ModemFirmware { get; set; }
        public string IMEI { get; set; } = string.Empty;
    }
}
