namespace Calvarex.Common.DeviceAPI
{
    /// <summary>
    /// A class with no members, despite the interface-style name.
    /// </summary>
    public class ILocalFileStorage
    {
    }
}
