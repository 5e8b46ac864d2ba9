/*
 * Groups ARINC 717 log messages four at a time into frames, then pulls one masked word per frame
 * out as a timestamped value. Ar717Logs2Frames must run first, because it fills each frame's
 * rawBytes and its whole-second time_t. GetValues then decodes every frame's bytes into words
 * through Util.Get573Frame and picks the word at the requested index from each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calvarex.ObdeNo.Common.Utilities;

namespace Calvarex.ObdeNo.Common.LogEntryTypes
{
    public class ProcessedLogEntry
    {
        public int time_t;
    }

    public class ArIncValue : ProcessedLogEntry
    {
        public short word;
    }

    public class ArInc717Frame : ProcessedLogEntry
    {
        public byte[] rawBytes = new byte[96];
        public short[] words;
        
        public static List<ArInc717Frame> Ar717Logs2Frames(List<ION100Log> arinc)
        {
            if(arinc == null) return null;

            // Input that is not a whole number of four-message groups gets null, so no partial
            // last frame is ever built.
            if((arinc.Count % 4) != 0)
            {
                Logger.Error("Logs2Frames() incorrect number of ARINC log messages: " + arinc.Count);
                return null;
            }
            List<ArInc717Frame> frames = new List<ArInc717Frame>();

            int frameIndex = 0;
            ArInc717Frame frame = new ArInc717Frame();

            for(int i = 0; i < arinc.Count; i++)
            {
                Arinc717 arinc717 = arinc[i] as Arinc717;
                if((i % 4) == 0)
                {
                    frameIndex = 0;
                    frame = new ArInc717Frame();
                    frames.Add(frame);
                    // The frame takes its timestamp from the first message of its group, truncated
                    // to seconds, so 1999 ms gives 1.
                    frame.time_t = (int)(arinc717.time_tMs / 1000);
                }
                // Put the 12 bytes from the arinx message into the 96 byte raw frame
                for(int j = 0; j < arinc717.data.Length && frameIndex < frame.rawBytes.Length; j++ , frameIndex++)
                {
                    // Copying stops at 96 bytes and drops any surplus, while bytes the four
                    // messages do not supply stay zero.
                    frame.rawBytes[frameIndex] = arinc717.data[j];
                }
            }
            return frames;
        }

        public static List<ProcessedLogEntry> GetValues(int id, int mask, List<ArInc717Frame> frames)
        {
            // The index must lie in 0 to 63; any other id returns null.
            if((id < 0) || (id > 63)) return null;
            foreach(ArInc717Frame frame in frames)
            {
                // Words are decoded again on every call, which overwrites any earlier words array.
                frame.words = Util.Get573Frame(frame.rawBytes);
            }
            List<ProcessedLogEntry> rv = new List<ProcessedLogEntry>();
            for(int i = 0; i < frames.Count; i++)
            {
                ArIncValue val = new ArIncValue();
                val.time_t = frames[i].time_t;
                // The mask keeps only the chosen bits, so a word of 0x1234 with mask 0x0FFF yields
                // 0x0234.
                val.word = (short)(frames[i].words[id] & mask);
                rv.Add(val);
            }
            return rv;
        }
    }
}
