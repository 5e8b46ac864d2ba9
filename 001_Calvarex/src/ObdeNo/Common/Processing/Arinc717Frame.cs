/*
 * Holds one ARINC 717 subframe as a 1-based list of 12-bit words, parsed from bytes or packed back
 * into them in three layouts. Logical order packs two words into three bytes. Line order is the
 * same packing with the nibbles of each three-byte group rearranged. PW fast order stores each
 * word as two bytes via BitConverter. Word 1 is the sync word, and its position in the sync list
 * gives the subframe number. The frame also carries a millisecond timestamp, position, elevation
 * and superframe counters, and can dump itself as text or CSV.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Calvarex.ObdeNo.Common.Processing
{
    public class Arinc717Frame
    {
        public enum ARINC717ByteOrder
        { //Byte order and stride size are intertwined; see how GetWordFromArray handles things.
            LOGICAL_ORDER,
            LINE_ORDER,
            PW_FAST_ORDER,
            /// <summary>
            /// These are aliases that share the values of LOGICAL_ORDER and LINE_ORDER, so either
            /// name selects the same layout.
            /// </summary>
            LeastSignificantFirst = LOGICAL_ORDER, MostSignificantFirst = LINE_ORDER
        }

        private ARINC717ByteOrder mByteOrder;
        /// <summary>
        /// Bytes per word: 1.5 for the packed layouts, set to 2 for PW fast order.
        /// </summary>
        private double mStride = 1.5;

        /// <summary>
        /// Entry 0 is a placeholder so that indexes 1 to 4 match subframe numbers; a first word of
        /// 0 reads back as subframe 0.
        /// </summary>
        private List<ushort> mSubframeSyncWords = new List<ushort>{0, 583, 1464, 2631, 3512};
        private List<ushort> mWords = new List<ushort>();

        /// <summary>
        /// Builds frameSize zero words, then writes the subframe 1 sync word into word 1.
        /// </summary>
        public Arinc717Frame(int frameSize = 64)
        {
            for (int i = 0; i < frameSize; i++)
            {
                mWords.Add(0);
            }
            SubframeNumber = 1;
        }

        public Arinc717Frame(byte[] bytes, ARINC717ByteOrder byteOrder = ARINC717ByteOrder.LOGICAL_ORDER, List<ushort> syncWords = null)
        {
            // A supplied list needs at least four entries; they replace the sync words for
            // subframes 1 to 4.
            if(syncWords != null)
            {
                mSubframeSyncWords[1] = syncWords[0];
                mSubframeSyncWords[2] = syncWords[1];
                mSubframeSyncWords[3] = syncWords[2];
                mSubframeSyncWords[4] = syncWords[3];
            }

            // Works on a copy, so the line-order unshuffle does not rewrite the caller's array.
            var bytesClone = (byte[])bytes.Clone();
            mByteOrder = byteOrder;
            if (mByteOrder == ARINC717ByteOrder.LINE_ORDER)
            {
                ShiftLineToLogicalOrder(bytesClone);
            }
            if(mByteOrder == ARINC717ByteOrder.PW_FAST_ORDER)
            {
                mStride = 2;
            }
            // Trailing bytes that do not fill a word are dropped: 96 or 97 packed bytes both give
            // 64 words, and 128 fast-order bytes give 64.
            var wordCount = (int)Math.Floor(bytesClone.Length / mStride);
            for (int wordIndex = 0; wordIndex < wordCount; wordIndex++)
            {
                if(mByteOrder == ARINC717ByteOrder.PW_FAST_ORDER)
                {
                    mWords.Add(BitConverter.ToUInt16(bytesClone, wordIndex * 2));
                } else
                {
                    mWords.Add(GetWordFromArray(bytesClone, wordIndex + 1));                    
                }
            }
        }

        public void SetSuperframe(int counter, int superframe)
        {
            FrameCount = counter == -1 ? null : (int?)counter;
            SuperFrame = superframe == -1 ? null : (int?)superframe;
        }

        public int? FrameCount { get; private set; }
        public int? SuperFrame { get; private set; }

        private static ushort GetWordFromArray(byte[] bytes, int index)
        {
            // index is 1-based. Each word pair shares three bytes: with bytes AB CD EF, word 1 is
            // ABC (byte 0 plus the high nibble of byte 1) and word 2 is DEF (the low nibble of
            // byte 1 plus byte 2).
            var byteNumber = (int)Math.Floor((index - 1) * 1.5);
            if ((index - 1) % 2 == 1)
            {
                var lowEnd = (ushort)(bytes[byteNumber] & 0x00000000000F);
                var highEnd = bytes[byteNumber + 1];
                return (ushort)((lowEnd << 8) | highEnd);
            }
            else
            {
                var highEnd = bytes[byteNumber];
                var lowEnd = (ushort)(bytes[byteNumber + 1] & 0x0000000000F0);
                return (ushort)((highEnd << 4) | (lowEnd >> 4));
            }
        }

        /// <summary>
        /// Mirrors GetWordFromArray but ORs bits into place rather than assigning them, so the
        /// bytes it touches must start at zero, as in the fresh array GetBytes allocates.
        /// </summary>
        private static void PutWordIntoArray(byte[] bytes, int index, ushort value)
        {
            var byteNumber = (int)Math.Floor((index - 1) * 1.5);
            if ((index - 1) % 2 == 1)
            {
                var highEnd = (byte)(value >> 8);
                var lowEnd = (byte)(value & 0xFF);
                bytes[byteNumber] = (byte)(bytes[byteNumber] | highEnd);
                bytes[byteNumber + 1] = (byte)(bytes[byteNumber + 1] | lowEnd);
            }
            else
            {
                var highEnd = (byte)(value >> 4);
                var lowEnd = (byte)((value & 0x000F) << 4);
                bytes[byteNumber] = (byte)(bytes[byteNumber] | highEnd);
                bytes[byteNumber + 1] = (byte)(bytes[byteNumber + 1] | lowEnd);
            }
        }

        /// <summary>
        /// Reads a single word at byte offset index straight from a raw stream, without building a
        /// frame. For the packed layouts, up to three bytes are copied and zero-padded when the
        /// list ends early, then decoded as word 1. Fast order needs bytes at index and index + 1.
        /// </summary>
        public static ushort GetStartWord(List<byte> bytes, ARINC717ByteOrder byteOrder, int index)
        {
            if(byteOrder == ARINC717ByteOrder.PW_FAST_ORDER)
            {
                // Fast order reads two bytes little-endian starting at index.
                return (ushort)(bytes[index] | (ushort)(bytes[index + 1] << 8));
            } 
            else
            {
                var bytesClone = new byte[3];
                for (int i = 0; (i + index) < bytes.Count && i < 3; i++)
                {
                    bytesClone[i] = bytes[i + index];
                }
                if (byteOrder == ARINC717ByteOrder.LINE_ORDER)
                {
                    ShiftLineToLogicalOrder(bytesClone);
                }
                return GetWordFromArray(bytesClone, 1);
            }
        }

        /// <summary>
        /// The defaults match the initial list, so a call without arguments restores the standard
        /// sync words.
        /// </summary>
        public void SetSyncWords(ushort syncWord1 = 583, ushort syncWord2 = 1464, ushort syncWord3 = 2631, ushort syncWord4 = 3512)
        {
            mSubframeSyncWords[1] = syncWord1;
            mSubframeSyncWords[2] = syncWord2;
            mSubframeSyncWords[3] = syncWord3;
            mSubframeSyncWords[4] = syncWord4;
        }

        public ushort SyncWordSF1 { get { return mSubframeSyncWords[1]; } }

        public ushort SyncWordSF2 { get { return mSubframeSyncWords[2]; } }

        public ushort SyncWordSF3 { get { return mSubframeSyncWords[3]; } }

        public ushort SyncWordSF4 { get { return mSubframeSyncWords[4]; } }

        /// <summary>
        /// Describe reads this as milliseconds since 1970.
        /// </summary>
        public long Timestamp { get; set; }
        public int LogIndex { get; set; }
        public Tuple<double, double> CalvarexLong { get; set; }
        public int? ElevationM { get; set; }


        public ushort GetWord(int wordIndex)
        {
            // Only the upper bound is checked, and the error is only logged; the indexing below
            // still throws, and so does an index of 0.
            if(wordIndex - 1 >= mWords.Count) {
                Logger.Error("Requested ARINC 717 word {0}, but the frame only has {1} words.  Note that ARINC717 indexes are 1 based.", wordIndex, mWords.Count);
            }
			return mWords[wordIndex - 1];
        }

        public void SetWord(int wordIndex, ushort value)
        {
            // 1-based like GetWord, with no range check before indexing.
            mWords[wordIndex - 1] = value;
        }

        public int SubframeNumber
        {
            get
            {
                // Returns 1 to 4 for a configured sync word, 0 when word 1 is 0, and -1 for
                // anything else; with duplicate sync words, the lowest index wins.
                return mSubframeSyncWords.IndexOf(mWords[0]);
            }
            set
            {
                // Values outside 1 to 4 are ignored silently, leaving word 1 unchanged.
                if (value >= 1 && value <= 4)
                {
                    mWords[0] = mSubframeSyncWords[value];
                }

            }
        }

        public int WordsPerSubframe
        {
            get
            {
                return mWords.Count;
            }
        }

        public byte[] GetBytes(ARINC717ByteOrder byteOrder)
        {
            if(byteOrder == ARINC717ByteOrder.PW_FAST_ORDER)
            {
                var result = new byte[mWords.Count * 2];
                for (int i = 1; i <= WordsPerSubframe; i++)
                {
                    Array.Copy(BitConverter.GetBytes(GetWord(i)), 0, result, (i - 1) * 2, 2);
                }
                return result;
            } else
            {
                // Packed output takes 1.5 bytes per word, so 64 words give 96 bytes; the pair
                // packing fills this exactly for an even word count.
                var result = new byte[(int)(mWords.Count * 1.5)];
                for (int i = 1; i <= WordsPerSubframe; i++)
                {
                    PutWordIntoArray(result, i, GetWord(i));
                }
                if (byteOrder == ARINC717ByteOrder.LINE_ORDER)
                {
                    ShiftLogicalToLineOrder(result);
                }
                return result;
            }
        }

        public static void ShiftLogicalToLineOrder(byte[] bytes)
        {
            // For each three-byte group with nibbles n1 to n6, the logical bytes n1n2 n3n4 n5n6
            // become n2n3 n6n1 n4n5, so AB CD EF becomes BC FA DE. Lengths are stepped in threes
            // and index + 2 is read, so the array length must be a multiple of three.
            for (var byteIndex = 0; byteIndex < bytes.Length; byteIndex += 3)
            {
                var nibble1 = (byte)(bytes[byteIndex] >> 4);
                var nibble2 = (byte)(bytes[byteIndex] & 0x0F);
                var nibble3 = (byte)(bytes[byteIndex + 1] >> 4);
                var nibble4 = (byte)(bytes[byteIndex + 1] & 0x0F);
                var nibble5 = (byte)(bytes[byteIndex + 2] >> 4);
                var nibble6 = (byte)(bytes[byteIndex + 2] & 0x0F);
                bytes[byteIndex] = (byte)((nibble2 << 4) + nibble3);
                bytes[byteIndex + 1] = (byte)((nibble6 << 4) + nibble1);
                bytes[byteIndex + 2] = (byte)((nibble4 << 4) + nibble5);
            }
        }

        public static void ShiftLineToLogicalOrder(byte[] bytes)
        {
            // Exact inverse of ShiftLogicalToLineOrder: line bytes m1m2 m3m4 m5m6 become m4m1 m2m5
            // m6m3, so BC FA DE returns to AB CD EF.
            for (var byteIndex = 0; byteIndex < bytes.Length; byteIndex += 3)
            {
                var nibble1 = (byte)(bytes[byteIndex] >> 4);
                var nibble2 = (byte)(bytes[byteIndex] & 0x0F);
                var nibble3 = (byte)(bytes[byteIndex + 1] >> 4);
                var nibble4 = (byte)(bytes[byteIndex + 1] & 0x0F);
                var nibble5 = (byte)(bytes[byteIndex + 2] >> 4);
                var nibble6 = (byte)(bytes[byteIndex + 2] & 0x0F);
                bytes[byteIndex] = (byte)((nibble4 << 4) + nibble1);
                bytes[byteIndex + 1] = (byte)((nibble2 << 4) + nibble5);
                bytes[byteIndex + 2] = (byte)((nibble6 << 4) + nibble3);
            }
        }

        /// <summary>
        /// Same nibble mapping as the array overload, applied in place to a list.
        /// </summary>
        public static void ShiftLineToLogicalOrder(List<byte> bytes)
        {
            for (var byteIndex = 0; byteIndex < bytes.Count; byteIndex += 3)
            {
                var nibble1 = (byte)(bytes[byteIndex] >> 4);
                var nibble2 = (byte)(bytes[byteIndex] & 0x0F);
                var nibble3 = (byte)(bytes[byteIndex + 1] >> 4);
                var nibble4 = (byte)(bytes[byteIndex + 1] & 0x0F);
                var nibble5 = (byte)(bytes[byteIndex + 2] >> 4);
                var nibble6 = (byte)(bytes[byteIndex + 2] & 0x0F);
                bytes[byteIndex] = (byte)((nibble4 << 4) + nibble1);
                bytes[byteIndex + 1] = (byte)((nibble2 << 4) + nibble5);
                bytes[byteIndex + 2] = (byte)((nibble6 << 4) + nibble3);
            }
        }

        public string Describe()
        {
            var result = new StringBuilder();
            // The UNIX field is whole seconds from integer division. The UTC field is the same
            // millisecond count added to 1970-01-01, printed in sortable format.
            result.AppendLine("UNIX: " + (Timestamp / 1000) + "   UTC: " + new DateTime(1970, 1, 1).AddMilliseconds(Timestamp).ToString("s"));
            result.AppendLine("Subframe " + SubframeNumber + "/4, " + WordsPerSubframe + " words.");
            for (int i = 1; i <= WordsPerSubframe; i++)
            {
                // Words are printed eight per row as three hex digits, each row prefixed by the
                // 1-based index of its first word: 1, 9, 17, and so on.
                if (i % 8 == 1)
                {
                    result.Append(i.ToString().PadLeft(3, ' ') + ":   ");
                }
                result.Append(GetWord(i).ToString("X3") + " ");
                if (i % 8 == 0)
                {
                    result.AppendLine();
                }
            }
            result.AppendLine();
            return result.ToString();
        }

        public string CsvLine()
        {
            var result = new StringBuilder();
            for (int i = 1; i <= WordsPerSubframe; i++)
            {
                // Words are written in decimal, each followed by ", ", including the last, before
                // the line break.
                result.Append(GetWord(i).ToString() + ", ");
            }
            result.AppendLine();
            return result.ToString();
        }


    }

}
