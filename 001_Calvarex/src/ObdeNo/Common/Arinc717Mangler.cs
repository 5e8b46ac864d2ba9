/*
 * Reassembles ARINC 717 frames from recorder logs in one of two formats, chosen by the first ARINC
 * 717 log in the list. Rev2 logs carry a subframe number, so consecutive logs with the same number
 * are joined into one frame and checked for a valid size and subframe number. Legacy logs carry
 * message types running from 20 to 51. They are filtered to well-ordered runs, chained from start
 * to end, and copied 27 bytes at a time into a buffer sized by chain length; only frames of the
 * most common size are kept. A byte-array overload hands raw data to Arinc717FrameBuilder instead.
 */
using Calvarex.ObdeNo.Common.Processing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Calvarex.ObdeNo.Common
{
    public class Arinc717Mangler
    {
        /// <summary>
        /// Legacy message types marking the first and last log of a frame, followed by the number
        /// of data bytes taken from each legacy log.
        /// </summary>
        int FRAME717STARTMSG = 20;
        int FRAME717ENDMSG = 51;
        int LOGDATASIZE = 27;


        //the log sizes do not necessarily match, thus needs to be force the data in, but is pretty
        //consistent in filling all bytes in the passed container

        public List<Arinc717Frame> GetFrames(List<ION100Log> logs)
        {
            if (!IsFW2(logs))
            {
                return GetFramesFW1(logs);
            }
            return GetFramesFW2(logs);
        }

        /// <summary>
        /// Scans a raw byte array with Arinc717FrameBuilder, using the given subframe word count
        /// and logical byte order; no log parsing is involved.
        /// </summary>
        public List<Arinc717Frame> GetFrames(byte[] bytes, int subframeWordCount)
        {
            Arinc717FrameBuilder builder = new Arinc717FrameBuilder(subframeWordCount, Arinc717Frame.ARINC717ByteOrder.LOGICAL_ORDER, 583, 1464, 2631, 3512);
            return builder.ScanForFrames(bytes); 
        }
            #region FW2 Internal Methods



        /// <summary>
        /// Decided by the first log that is either type, with Rev2 tested first; a list containing
        /// neither type falls back to the legacy path.
        /// </summary>
        private bool IsFW2(List<ION100Log> logs)
        {
            foreach (ION100Log log in logs)
            {
                if (log is Arinc717Rev2) return true;
                else if (log is Arinc717) return false;
            }
            return false;
        }

        

        /// <summary>
        /// Groups consecutive Rev2 logs that share a subframe number into one frame. Logs with
        /// subframe 0 are skipped. A frame is built when the subframe number changes, and the last
        /// group is built after the loop.
        /// </summary>
        private List<Arinc717Frame> GetFramesFW2(List<ION100Log> logs)
        {
            List<Arinc717Frame> frames = new List<Arinc717Frame>();
            List<Arinc717Rev2> subframeLogs = new List<Arinc717Rev2>();
            // Starting at null makes the first kept log open a group. Logs that share a subframe
            // number but are separated by another number end up in separate frames.
            int? currentSubframe = null;
            foreach (var log in logs)
            {
                var aLog = log as Arinc717Rev2;
                if(aLog == null) continue;
                if (aLog.Subframe == 0) continue;
                if (currentSubframe != aLog.Subframe)
                {
                    if(subframeLogs.Count > 0)
                    {
                        var frame = GetFrame(subframeLogs);
                        if(frame != null) frames.Add(frame);
                    }
                    // Clearing is safe here because GetFrame has already copied the bytes into a
                    // new array.
                    subframeLogs.Clear();
                    currentSubframe = aLog.Subframe;
                }
                subframeLogs.Add(aLog);
            }
            if (subframeLogs.Count > 0)
            {
                var lastFrame = GetFrame(subframeLogs);
                if (lastFrame != null) frames.Add(lastFrame);
            }
            return frames;
        }

        private Arinc717Frame GetFrame(List<Arinc717Rev2> logs)
        {
            // Concatenates every log's Data in list order; the frame takes its timestamp from the
            // first log.
            List<byte> frameData = new List<byte>();

            foreach (var log in logs)
            {
                frameData.AddRange(log.Data);
            }

            Arinc717Frame result = new Arinc717Frame(frameData.ToArray(), Arinc717Frame.ARINC717ByteOrder.LOGICAL_ORDER, null);
            result.Timestamp = logs[0].time_tMs;

            //sanity Check
            if(result.WordsPerSubframe != 64 && 
               result.WordsPerSubframe != 128 && 
               result.WordsPerSubframe != 256 && 
               result.WordsPerSubframe != 512 && 
               result.WordsPerSubframe != 1024)
            {
                // Reached for any size other than 64, 128, 256, 512 or 1024 words as Arinc717Frame
                // computes it. Only sizes above 1024 are logged before null is returned, which
                // GetFramesFW2 skips.
                if(result.WordsPerSubframe > 1024)
                    Logger.Error("Translator encountered more than 1024 words in the subframe. (WordsPerSubframe: {0})", result.WordsPerSubframe);
                return null;
            }
            // Subframe numbers outside 1 to 4 are dropped without logging.
            if (result.SubframeNumber < 1 || result.SubframeNumber > 4)
            {
                return null; 
            }

            return result;
        }

        #endregion
        #region FW1 Internal Methods

        private List<Arinc717Frame> GetFramesFW1(List<ION100Log> logs)
        {
            // Filtering first removes logs that break the 20, 21, ..., 51 ordering, so
            // GetFullFrame only sees well-ordered runs.
            logs = FW1FilterLogs(logs);

            List<Arinc717Frame> frames = new List<Arinc717Frame>();
            int indx = 0;
            ION100Log currentLog = nextAr717Start(logs, 0, ref indx);
            Dictionary<int, int> frameSizeCounts = new Dictionary<int, int>();

            while (currentLog != null && indx < logs.Count)
            {
                byte[] fullFrame = GetFullFrame((Arinc717)currentLog, logs, ref indx);
                if (fullFrame != null)
                {
                    Arinc717Frame frame = new Arinc717Frame(fullFrame, Arinc717Frame.ARINC717ByteOrder.LOGICAL_ORDER, null);
                    // LogIndex is a position in the filtered list, not in the caller's list, and
                    // marks where assembly of this frame stopped.
                    frame.LogIndex = indx;
                    frame.Timestamp = currentLog.time_tMs;
                    frames.Add(frame);
                    if (!frameSizeCounts.ContainsKey(frame.WordsPerSubframe)) frameSizeCounts.Add(frame.WordsPerSubframe, 0);
                    frameSizeCounts[frame.WordsPerSubframe]++;
                }
                // Searches from the last log examined by GetFullFrame, which is never the current
                // start log, so frames never overlap.
                currentLog = nextAr717Start(logs, indx, ref indx);
            }

            // Picks the words-per-subframe value seen most often; on a tie, the strict comparison
            // keeps the value enumerated first. With no frames, frameSize stays 0 and the empty
            // list is returned.
            int frameSize = 0;
            int max = 0;
            foreach(var pair in frameSizeCounts)
            {
                if(pair.Value > max)
                {
                    max = pair.Value;
                    frameSize = pair.Key;
                }
            }

            // Frames of any other size are dropped; e.g. 40 frames of 256 words and 2 of 128 words
            // leave only the 40.
            frames.RemoveAll(x => x.WordsPerSubframe != frameSize);

            return frames;
        }

        private List<ION100Log> FW1FilterLogs(List<ION100Log> logs)
        {
            List<ION100Log> output = new List<ION100Log>();
            int lastMatch = 0;

            foreach (ION100Log log in logs)
            {
                if(log is Arinc717){
                    int messageType = ((Arinc717)log).msgType;

                    // A log is kept if it is a start after an end or after a reset, an end after
                    // any kept log, the type one above the last kept one, or 28 directly after 26.
                    // Anything else is dropped and resets lastMatch, so 20, 21, 23, 24 keeps 20
                    // and 21 but drops 23 and 24 until the next type 20. Logs of other classes
                    // never reach the output.
                    if((lastMatch == FRAME717ENDMSG || lastMatch == 0) && messageType == FRAME717STARTMSG ||
                    (lastMatch != 0 && messageType == FRAME717ENDMSG) ||
                    (lastMatch + 1 == messageType || (messageType == 28 && lastMatch == 26 )))
                    {
                        output.Add(log);
                        lastMatch = messageType;
                    } else {
                        lastMatch = 0;
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Appends ISO-8859-1 text to the file "717logdump" in the working directory, Rev2 logs
        /// first and legacy logs second. When ts is nonzero, output starts at the first log whose
        /// time_tMs is at least ts.
        /// </summary>
        private void dumplogs(List<ION100Log> logs, long ts = 0)
        {
            int index = 0;

            if(ts != 0)
            {
                foreach(var log in logs)
                {
                    if (log.time_tMs >= ts)
                        break;
                    index++;
                }
            }

            using (StreamWriter writer = new StreamWriter(new FileStream("717logdump", FileMode.Append, FileAccess.Write), Encoding.GetEncoding("iso-8859-1")))
            {
                DumpArinc717Rev2(index, writer, logs);
                DumpArinc717Legacy(index, writer, logs);
            }
        }


        /// <summary>
        /// Prints each legacy log on its own line as message type, time and hex data bytes, with a
        /// blank line after every end message; it stops after the fifth end message.
        /// </summary>
        private void DumpArinc717Legacy(int index, StreamWriter writer, List<ION100Log> logs)
        {
            int count = 0;
            int? lastFrame = null;
            for(; index < logs.Count && count < 5; index++)
            {
                Arinc717 log = logs[index] as Arinc717;
                if (log == null) continue;
                if (lastFrame == null) lastFrame = 0;
                writer.Write(log.msgType.ToString().PadRight(4, ' '));
                writer.Write(log.time_tMs.ToString());
                writer.Write("   ");
                foreach (byte b in log.data)
                {
                    writer.Write(b.ToString("X2") + " ");
                }
                writer.WriteLine();
                if (log.msgType == FRAME717ENDMSG)
                {
                    count++;
                    writer.WriteLine();
                }
                
            }
        }

        /// <summary>
        /// Prints each Rev2 log as subframe, NoSync, WordCount, time and hex data, with a blank
        /// line whenever the subframe number changes. The loop ends once the fifth change is
        /// counted, after the first log of the new group has already been written.
        /// </summary>
        private void DumpArinc717Rev2(int index, StreamWriter writer, List<ION100Log> logs)
        {
            int count = 0;
            int? lastFrame = null;
            for (; index < logs.Count && count < 5; index++)
            {
                Arinc717Rev2 log = logs[index] as Arinc717Rev2;
                if (log == null) continue;
                if (lastFrame == null) lastFrame = log.Subframe;
                if(lastFrame != log.Subframe)
                {
                    lastFrame = log.Subframe;
                    count++;
                    writer.WriteLine();
                }
                writer.Write(log.Subframe.ToString().PadRight(4, ' '));
                writer.Write(log.NoSync.ToString().PadRight(8, ' '));
                writer.Write(log.WordCount.ToString().PadRight(5, ' '));
                writer.Write(log.time_tMs.ToString());
                writer.Write("   ");
                foreach (byte b in log.Data)
                {
                    writer.Write(b.ToString("X2") + " ");
                }
                writer.WriteLine();
            }
        }

        /// <summary>
        /// Chains logs expecting message types 21, 22 and so on after the start log, with each
        /// search looking only at the next legacy log. A missing 27 is retried as 28 from the log
        /// where the failed search stopped, which is why the retry uses logsIndex rather than
        /// logsIndex + 1. The chain ends at the end message or at the first out-of-order log, and
        /// logsIndex is left at the last log examined.
        /// </summary>
        private byte[] GetFullFrame(Arinc717 firstLog, List<ION100Log> logs, ref int logsIndex)
        {
            List<Arinc717> frameLogs = new List<Arinc717>();
            frameLogs.Add(firstLog);
            Arinc717 tlog = null;
            int currentMsgType = FRAME717STARTMSG + 1;
            do
            {
                tlog = nextAr717(logs, logsIndex + 1, currentMsgType, ref logsIndex);
                if(currentMsgType == 27 && tlog == null)
                {
                    currentMsgType = 28;
                    tlog = nextAr717(logs, logsIndex, currentMsgType, ref logsIndex);
                }        
                if (tlog == null)
                {
                    break;
                }
                frameLogs.Add(tlog);
                currentMsgType++;
               
            } while ( tlog.msgType != FRAME717ENDMSG );

            byte[] result = null;

            // The chain length, counting the start and end logs, sets the frame size at 1.5 bytes
            // (12 bits) per word. 4 logs give 64 words and 96 bytes, 8 give 192 bytes, 15 give
            // 384, 29 give 768, 57 give 1536, 114 give 3072 and 228 give 6144. Any other count
            // returns null.
            if(frameLogs.Count == 4)
            {
                result = new byte[(int)(Math.Pow(2.0, 6.0) * 1.5)];

            }else if(frameLogs.Count == 8)
            {
                result = new byte[(int)(Math.Pow(2.0, 7.0) * 1.5)];
            }else if(frameLogs.Count == 15)
            {
                result = new byte[(int)(Math.Pow(2.0, 8.0) * 1.5)];
            }else if(frameLogs.Count == 29)
            {
                result = new byte[(int)(Math.Pow(2.0, 9.0) * 1.5)];
            }else if(frameLogs.Count == 57)
            {
                result = new byte[(int)(Math.Pow(2.0, 10.0) * 1.5)];
            }else if(frameLogs.Count == 114)
            {
                result = new byte[(int)(Math.Pow(2.0, 11.0) * 1.5)];
            }else if(frameLogs.Count == 228)
            {
                result = new byte[(int)(Math.Pow(2.0, 12.0) * 1.5)];
            }else{
                return null;
            }

            int resultIndex = 0;
            for (int i = 0; i < frameLogs.Count; i ++)
            {
                var testlog = frameLogs[i];
                // Copies 27 bytes per log until the buffer is full, so surplus bytes at the end
                // are dropped; e.g. 4 logs supply 108 bytes for a 96-byte buffer, and the last 12
                // bytes of the end log go unused.
                for(int j = 0; j < LOGDATASIZE && resultIndex < result.Length; j++ , resultIndex++)
                {
                    result[resultIndex] = testlog.data[j];
                }
            }

            return result;
        }

        /// <summary>
        /// Only logs whose type is exactly Arinc717 count. pos is left at the start log found, or
        /// at logs.Count when there is none, in which case null is returned.
        /// </summary>
        private Arinc717 nextAr717Start(List<ION100Log> logs, int start, ref int pos)
        {
            pos = start;
            while ( pos < logs.Count )
            {
                if(logs[pos].GetType() == typeof(Arinc717) && ((Arinc717)logs[pos]).msgType == FRAME717STARTMSG)
                {
                    return logs[pos] as Arinc717;
                }
                pos++;
            }
            return null;
        }

        /// <summary>
        /// Skips non-Arinc717 logs and tests only the first Arinc717 at or after start. It is
        /// returned if its type equals frameid or is the end type 51, and otherwise null is
        /// returned. pos stays on that log, or becomes logs.Count if none is found.
        /// </summary>
        private Arinc717 nextAr717(List<ION100Log> logs, int start, int frameid, ref int pos)
        {
            pos = start;
            while ( pos < logs.Count ) 
            {
                if(logs[pos].GetType() == typeof(Arinc717))
                {
                    Arinc717 temp = logs[pos] as Arinc717;
                    if ( temp.msgType < frameid ) return null;
                    else if ( temp.msgType == frameid || temp.msgType == FRAME717ENDMSG )
                    {
                        return temp;
                    }

                    break;
                }
                pos++;
            }
            return null;
        }


        #endregion



    }
}
