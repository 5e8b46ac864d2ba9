using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.NewSkyNode
{
    /// <summary>
    /// Priority byte of a phonebook entry reply, with the values of DeviceConstants.PBEntryPriority.
    /// </summary>
    public enum priority
    {
        PRIORITY_DEFAULT = DeviceConstants.PBEntryPriority.DEFAULT,
        PRIORITY_EMERGENCY = DeviceConstants.PBEntryPriority.EMERGENCY,
        PRIORITY_ATS = DeviceConstants.PBEntryPriority.ATS,
        PRIORITY_AOC = DeviceConstants.PBEntryPriority.AOC,
        PRIORITY_AAC = DeviceConstants.PBEntryPriority.AAC
    }
}
