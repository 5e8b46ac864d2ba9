using System;
using System.Text;

namespace Calvarex.ObdeNo.Common.Utilities
{
    public static class Arinc717Helper
    {
        /// <summary>
        /// Treats the input as a 12-bit two's-complement value. With bit 11 set, the top nibble is
        /// filled with ones. Example: 0x0FFF gives -1, and 0x0800 gives -2048.
        /// </summary>
        public static short DecodeSigned(UInt16 input)
        {
            byte[] bytes = BitConverter.GetBytes(input);
            // ARINC constraint: least significant bit of 'bytes' is 15 now. Sign bit is now 12.
            // Sign extend the number
            if((bytes[1] & 0x08) == 0x08)
            {
                bytes[1] = (byte)(bytes[1] | 0xF0);
            }

            return BitConverter.ToInt16(bytes, 0);
        }

        /// <summary>
        /// Plain reinterpretation of the bits, so -1 gives 0xFFFF and not 0x0FFF.
        /// </summary>
        public static UInt16 EncodeSigned(short input)
        {
            // ARINC ignores the upper nibble, so the bits are passed through unchanged.
            byte[] bytes = BitConverter.GetBytes(input);

            return BitConverter.ToUInt16(bytes, 0);
        }
    }
}
