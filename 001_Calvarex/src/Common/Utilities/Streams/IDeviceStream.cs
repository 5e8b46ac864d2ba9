namespace Calvarex.Common.Utilities.Streams
{
    public delegate void ReadDelegate(byte[] buffer);

    /// <summary>
    /// A device stream that hands what it reads to registered callbacks.
    /// </summary>
    public interface IDeviceStream
    {
        void RegisterReadCallback(ReadDelegate callback);

        void Disconnect();
    }
}
