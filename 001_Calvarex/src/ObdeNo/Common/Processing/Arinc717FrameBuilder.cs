/*
 * Reassembles ARINC 717 frames from bytes fed in by log records or raw arrays, all appended to one
 * buffer that persists between scans. Each log also stores its timestamp against the cumulative
 * byte offset where its data starts, so that frames found later can be dated. A scan resyncs by
 * dropping or bit-shifting leading bytes until the buffer starts with a sync word and the
 * following frames carry consecutive subframe numbers. It then cuts one frame off the front and
 * repeats. Bytes that cannot yet be confirmed, at most two frames' worth, stay buffered for the
 * next call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Calvarex.ObdeNo.Common.Processing
{
    public class Arinc717FrameBuilder
    {
        /// <summary>
        /// Logs with this message type contribute only the first FRAME_REMAINDERS[frame size] bytes
        /// of their data.
        /// </summary>
        private const int FRAME717ENDMSG = 0x033;   // 51
       
        private int mFrameSize;
        /// <summary>
        /// Bytes per 12-bit word: 1.5 when two words are packed into three bytes, 2 for
        /// PW_FAST_ORDER; a 64-word frame spans 96 or 128 bytes.
        /// </summary>
        private double mStride = 1.5;
        private Arinc717Frame.ARINC717ByteOrder mByteOrder;
        private List<ushort> mSyncWords;
        /// <summary>
        /// Maps words per frame to the byte count kept from an end message; any frame size other
        /// than 64, 128 or 256 makes AddBytes throw KeyNotFoundException on such a log.
        /// </summary>
        private Dictionary<int, int> FRAME_REMAINDERS = new Dictionary<int, int>();
        
        public Arinc717FrameBuilder(
            int wordsPerFrame = 64, 
            Arinc717Frame.ARINC717ByteOrder byteOrder = Arinc717Frame.ARINC717ByteOrder.LOGICAL_ORDER,
            ushort syncWord1 = 0x247,
            ushort syncWord2 = 0x5B8,
            ushort syncWord3 = 0xA47,
            ushort syncWord4 = 0xDB8
        )
        {
            mFrameSize = wordsPerFrame;
            mByteOrder = byteOrder;
            mSyncWords = new List<ushort>();
            mSyncWords.Add(syncWord1);
            mSyncWords.Add(syncWord2);
            mSyncWords.Add(syncWord3);
            mSyncWords.Add(syncWord4);


            FRAME_REMAINDERS.Add(64, 15);
            FRAME_REMAINDERS.Add(128, 3);
            FRAME_REMAINDERS.Add(256, 6);

            if (mByteOrder == Arinc717Frame.ARINC717ByteOrder.PW_FAST_ORDER)
            {
                mStride = 2;
            }
        }

        /// <summary>
        /// Only Arinc717 and Arinc717Rev2 logs add bytes; other log types are skipped.
        /// </summary>
        public List<Arinc717Frame> ScanForFrames(List<ION100Log> logs)
        {
            foreach (var log in logs)
            {
                if (log is Arinc717)
                {
                    AddBytes(log as Arinc717);
                }
                if (log is Arinc717Rev2)
                {
                    AddBytes(log as Arinc717Rev2);
                }
            }

            return ScanForFramesInternal();
        }

        /// <summary>
        /// Raw bytes register no timestamp keys, so frames found here keep their default timestamp
        /// unless earlier logs added keys.
        /// </summary>
        public List<Arinc717Frame> ScanForFrames(byte[] data)
        {
            AddBytes(data);

            return ScanForFramesInternal();
        }

        private List<Arinc717Frame> ScanForFramesInternal()
        {
            List<Arinc717Frame> frames = new List<Arinc717Frame>();

            // Resync returns true only with a sync word at the buffer start, so each pass takes
            // that frame and removes its bytes, and the next pass validates the frame that
            // follows.
            while (Resync())
            {
                if (StartsWithSync(mBytes))
                {
                    Arinc717Frame nextFrame = FetchFrame(0);
                    if (nextFrame == null)
                        break;
                    frames.Add(nextFrame);
                    mBytes.RemoveRange(0, (int)Math.Min(mFrameSize * mStride, mBytes.Count));
                }         
            }

            return frames;
        }

        private List<byte> mBytes = new List<byte>();

        /// <summary>
        /// Debug helper that appends the buffer as hex, breaking the line every 12 bytes (16 for
        /// PW_FAST_ORDER) and adding a blank line at each frame boundary.
        /// </summary>
        private void DumpBytes(List<byte> mBytes, string path)
        {
            using (var sw = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write), Encoding.GetEncoding("iso-8859-1")))
            {
                int count = 0;
                foreach (var b in mBytes)
                {
                    sw.Write("0x" + b.ToString("X2") + ", ");
                    ++count;
                    if (count % (mByteOrder == Arinc717Frame.ARINC717ByteOrder.PW_FAST_ORDER ? 16 : 12) == 0)
                        sw.WriteLine();
                    if (count % (mFrameSize * mStride) == 0)
                    {
                        sw.WriteLine();
                    }
                }
            }
        }

        /// <summary>
        /// Unpacks each three bytes into two 12-bit words written as three hex digits; for example,
        /// 0x24 0x75 0xB8 becomes 247 and 5B8.
        /// </summary>
        private void DumpFrames(List<byte> bytes, string path)
        {
            using (var sw = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write), Encoding.GetEncoding("iso-8859-1")))
            {
                if (mByteOrder != Arinc717Frame.ARINC717ByteOrder.PW_FAST_ORDER)
                    for (int i = 0; i + 2 < bytes.Count; i += 3)
                    {
                        if ((i % 12) == 0)
                            sw.WriteLine();
                        if ((i % (mFrameSize * 1.5)) == 0)
                            sw.WriteLine();
                        sw.Write((((bytes[i] << 4) | (bytes[i + 1] & 0xF0) >> 4)).ToString("X3") + " ");
                        sw.Write((((bytes[i + 1] & 0x0F) << 8) | bytes[i + 2]).ToString("X3") + " ");
                    }
                else
                    throw new Exception("PW FAST byte order does not (yet) support frame dumping");
            }
        }

        /// <summary>
        /// Works only while more than two frames are buffered, so that FrameMatch can look a frame
        /// ahead. PW_FAST_ORDER slides by one byte; other orders slide by three-byte groups, trying
        /// bit shifts first when IsSyncNearby reports a reachable sync word.
        /// </summary>
        private bool Resync()
        {
            while (mBytes.Count > mFrameSize * mStride * 2)
            {
                if (StartsWithSync(mBytes) && FrameMatch())
                    return true;
                if (mByteOrder == Arinc717Frame.ARINC717ByteOrder.PW_FAST_ORDER)
                {
                    mBytes.RemoveRange(0, 1);
                    continue;
                }
                else if (IsSyncNearby(mBytes))
                {
                    // Each RotateLeftOneBit call shifts the whole buffer in place, so a found
                    // alignment carries over to the bytes behind it; after 24 shifts without a
                    // match, the first group is dropped.
                    for (int i = 0; i < 24; ++i)
                    {
                        RotateLeftOneBit(mBytes);
                        if (StartsWithSync(mBytes) && FrameMatch())
                            return true;
                    }
                    mBytes.RemoveRange(0, 3);
                    continue;
                }
                mBytes.RemoveRange(0, 3);
            }

            return false;
        }

        /// <summary>
        /// Confirms a sync hit by subframe order: the next frame must be one subframe later, or
        /// subframe 1 after 4.
        /// </summary>
        private bool FrameMatch()
        {
            Arinc717Frame frame1 = FetchFrame(0);
            Arinc717Frame frame2 = FetchFrame((int)(mFrameSize * mStride));
            if (frame2 == null)
                return false;
            if (!((frame1.SubframeNumber == 4 && frame2.SubframeNumber == 1) || (frame1.SubframeNumber == frame2.SubframeNumber - 1)))
                return false;
            // With no more than four frames buffered, the pair check alone decides.
            if (mBytes.Count <= mFrameSize * mStride * 4)
            {
                return true;
            }
            var frame3 = FetchFrame((int)(mFrameSize * mStride * 2));
            var frame4 = FetchFrame((int)(mFrameSize * mStride * 3));
            if (frame3 == null || frame4 == null)
                return false;
            int[] subframes = { frame1.SubframeNumber, frame2.SubframeNumber, frame3.SubframeNumber, frame4.SubframeNumber };
            // Unwraps the count: each entry gains 4 once the adjusted previous entry is at least
            // 4, so 4,1,2,3 becomes 4,5,6,7 and passes.
            for (int i = 1; i < 4; ++i)
                subframes[i] += subframes[i - 1] >= 4 ? 4 : 0;
            if (subframes[0] == subframes[1] - 1 && subframes[1] == subframes[2] - 1 && subframes[2] == subframes[3] - 1)
                return true;

            return false;
        }

        /// <summary>
        /// index is a byte offset into the buffer; the result is null unless a full frame plus
        /// BYTES_PER_LOG more bytes are buffered from there.
        /// </summary>
        private Arinc717Frame FetchFrame(int index)
        {
            if (mBytes.Count - index < mFrameSize * mStride + BYTES_PER_LOG)
                return null;
            var frame = new Arinc717Frame(ExtractFrameArray(mBytes, index, mFrameSize), mByteOrder, mSyncWords);

            AssignTimestamp(frame, index);

            frame.SetSyncWords(mSyncWords[0], mSyncWords[1], mSyncWords[2], mSyncWords[3]);

            return frame;
        }

        /// <summary>
        /// Turns the buffer position into an absolute byte offset, since mMaxBytes counts every
        /// byte ever appended, including those already removed from the front. The cursor persists
        /// between calls and settles on the first key not below the offset; with keys 0, 96 and
        /// 192, an offset of 100 takes the timestamp stored at 192.
        /// </summary>
        private void AssignTimestamp(Arinc717Frame frame, int index)
        {
            index = mMaxBytes - (mBytes.Count - index);

            if (mTimestampKeys.Count > 0)
            {
                while (index < mTimestampKeys[mLastTimestampIndex])
                    mLastTimestampIndex--;

                while (index > mTimestampKeys[mLastTimestampIndex])
                    mLastTimestampIndex++;

                frame.Timestamp = mTimestampLookup[mTimestampKeys[mLastTimestampIndex]];
            }
        }

        private Dictionary<int, long> mTimestampLookup = new Dictionary<int, long>();
        private List<int> mTimestampKeys = new List<int>();
        private int mLastTimestampIndex = 0;

        /// <summary>
        /// Shifts a copy of the first six bytes up to 24 times and reports whether a sync word
        /// lines up at its start; the buffer itself is untouched.
        /// </summary>
        private bool IsSyncNearby(List<byte> bytes)
        {
            if (bytes.Count < 6) return false;
            List<byte> syncBytes = new List<byte>();
            syncBytes.Add(bytes[0]);
            syncBytes.Add(bytes[1]);
            syncBytes.Add(bytes[2]);
            syncBytes.Add(bytes[3]);
            syncBytes.Add(bytes[4]);
            syncBytes.Add(bytes[5]);
            for (int i = 0; !StartsWithSync(syncBytes) && i < BYTES_PER_LOG; ++i)
                RotateLeftOneBit(syncBytes);
            return StartsWithSync(syncBytes);
        }

        private byte[] ExtractFrameArray(List<byte> bytes, int index, int frameSize)
        {
            byte[] frame = new byte[(int)(frameSize * mStride)];
            for (int i = 0; i < frame.Length; ++i)
            {
                frame[i] = bytes[index + i];
            }

            return frame;
        }

        private List<long> mTimestamps = new List<long>();
        private int mMaxBytes;
        /// <summary>
        /// The margin FetchFrame needs beyond one frame, and also the shift limit in IsSyncNearby.
        /// </summary>
        private const int BYTES_PER_LOG = 24;// == 64 - 40

        private void AddBytes(Arinc717 log)
        {
            // The timestamp is keyed by the total byte count received before the log's bytes are
            // appended, so each key marks where that log's data starts.
            int start = mBytes.Count;
            mTimestampLookup.Add(mMaxBytes, log.time_tMs);
            mTimestampKeys.Add(mMaxBytes);
            if (log.msgType == FRAME717ENDMSG)
            {
                var data = new byte[FRAME_REMAINDERS[mFrameSize]];
                Array.Copy(log.data, data, FRAME_REMAINDERS[mFrameSize]);
                mBytes.AddRange(data);
            }
            else
                mBytes.AddRange(log.data);
            // Adds only the bytes actually appended, which for an end message is the shortened
            // length.
            mMaxBytes += mBytes.Count - start;
            mTimestamps.Add(log.time_tMs);
        }

        /// <summary>
        /// Empty logs return before a key is added, so no two keys share an offset that
        /// Dictionary.Add would reject.
        /// </summary>
        private void AddBytes(Arinc717Rev2 log)
        {
            if (log.Data.Length == 0)
                return;
            mTimestampLookup.Add(mMaxBytes, log.time_tMs);
            mTimestampKeys.Add(mMaxBytes);
            mBytes.AddRange(log.Data);
            mMaxBytes += log.Data.Length;
            mTimestamps.Add(log.time_tMs);
        }

        private void AddBytes(byte[] data)
        {
            mBytes.AddRange(data);
            mMaxBytes += data.Length;
        }

        /// <summary>
        /// Acts on whole three-byte groups and leaves any trailing one or two bytes untouched. In
        /// each group, every byte shifts right one bit and takes the previous byte's lowest bit as
        /// its top bit, and the first byte takes the group's last bit. Bit 3 of the middle byte is
        /// instead taken from bit 4 of the next group's middle byte, or set to 0 in the last group.
        /// </summary>
        public void RotateLeftOneBit(List<byte> bytes)
        {
            for (int i = 0; i < Math.Floor((bytes.Count * 1.0) / 3); ++i)
            {
                int o = i * 3;
                int bit0 = bytes[o + 2] & 0x01;  // grab byte's LSB
                int bit16 = o + 4 < bytes.Count ? (bytes[o + 4] & 0x10) >> 4 : 0; // grab next 3 bytes. store out buffer
                bytes[o + 2] = (byte)((bytes[o + 2] >> 1) | (bytes[o + 1] << 7)); // (byte[2] >> 1) + (byte[1] << 7)
                bytes[o + 1] = (byte)(((bytes[o + 1] >> 1) & (~0x08)) | (bytes[o] << 7) | (bit16 << 3 & 0x08));  // (byte[1] >> 1) + (byte[0] << 7) + overflow
                bytes[o + 0] = (byte)((bytes[o + 0] >> 1) | (bit0 << 7)); //(bytes[0] >> 1) + bit0
            }
        }

        /// <summary>
        /// A match against any of the four configured sync words counts.
        /// </summary>
        private bool StartsWithSync(List<byte> bytes, int index = 0)
        {
            // Load the sync word
            var val = Arinc717Frame.GetStartWord(bytes, mByteOrder, index);
            return mSyncWords.IndexOf(val) != -1;
        }
    }
}
