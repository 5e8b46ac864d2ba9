namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// The messaging interface parameters of a SkyNode (0x40/0x10), as the bytes sent and
    /// echoed back; see DeviceConstants.MessagingInterfaceParameters for the flag bits.
    /// </summary>
    public class MessagingParameterSet
    {
        private byte[] bytes;

        public MessagingParameterSet(byte[] payload)
        {
            bytes = (byte[])payload.Clone();
        }

        public byte[] ToByteArray()
        {
            return (byte[])bytes.Clone();
        }
    }
}
