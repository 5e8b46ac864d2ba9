using Calvarex.Common.DeviceAPI;

namespace Calvarex.Common.ENode
{
    /// <summary>
    /// Manager of an ENode unit, for ENodeViewModel; the unit's own commands are not in this library.
    /// </summary>
    public class ENodeConnectionManager : ConnectionManager
    {
    }
}
