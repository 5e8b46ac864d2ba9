namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// A config field in SkyNode EEPROM: Length bytes at Address holding Value in the bits of Mask
    /// (all bits of the field unless set). Several entries at one address each change only their
    /// own bits.
    /// </summary>
    public class EepromEntry
    {
        /// <summary>
        /// Hardware model whose EEPROM map a field belongs to (S100 is V1, the others V2).
        /// </summary>
        public enum Model
        {
            S100V1,
            S100V2
        }

        public enum ByteOrder
        {
            LITTLE_ENDIAN,
            BIG_ENDIAN
        }

        private EepromEntry(int address, uint length, uint value)
        {
            Address = address;
            Length = length;
            Value = value;
            Mask = length >= 4 ? uint.MaxValue : (1u << (int)(8 * length)) - 1;
        }

        public int Address { get; private set; }
        public uint Length { get; private set; }
        public uint Value { get; set; }
        public uint Mask { get; set; }

        /// <summary>
        /// Makes the entry for a field as read: its length is that of data, its value data taken
        /// least significant byte first (ReadConfigOperation turns big-endian fields around first).
        /// Fields are read the same way on both models.
        /// </summary>
        public static EepromEntry CreateEntry(int address, Model model, byte[] data)
        {
            return new EepromEntry(address, (uint)data.Length, ToValue(data, ByteOrder.LITTLE_ENDIAN));
        }

        /// <summary>
        /// Puts Value into the bits of Mask of the field's current bytes, in place, keeping the
        /// other bits.
        /// </summary>
        public void ModifyCurrentConfigValue(byte[] current, ByteOrder order)
        {
            uint value = (ToValue(current, order) & ~Mask) | (Value & Mask);
            for (int i = 0; i < current.Length; i++)
            {
                int shift = 8 * (order == ByteOrder.LITTLE_ENDIAN ? i : current.Length - 1 - i);
                if (shift < 32)
                    current[i] = (byte)(value >> shift);
            }
        }

        private static uint ToValue(byte[] data, ByteOrder order)
        {
            uint value = 0;
            for (int i = 0; i < data.Length; i++)
            {
                int shift = 8 * (order == ByteOrder.LITTLE_ENDIAN ? i : data.Length - 1 - i);
                if (shift < 32)
                    value |= (uint)data[i] << shift;
            }
            return value;
        }
    }
}
