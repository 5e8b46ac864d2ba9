using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;

using Calvarex.ObdeNo.Common.Processing;

namespace Calvarex.ObdeNo.Common.Loading
{
    /// <summary>
    /// Loads a raw ARINC717 recording, assigns a UTC millisecond timestamp and a calbefen/longitude
    /// to every scanned frame, and records the earliest and latest timestamps.
    /// </summary>
    public class Arinc717File : FDMFile
    {
        /// <summary>
        /// The max number of seconds that can be assumed to roll at a time for timestamps.
        /// </summary>
        internal const int SECONDS_ROLL_THRESHOLD = 4;
        /// <summary>
        /// Frames parsed from the loaded file.
        /// Note that this does not start with the first data
        /// frame -- it will be slightly into the data.
        /// </summary>
        public List<Arinc717Frame> Frames;

        /// <summary>
        /// The loaded file's local path
        /// </summary>
        public string FilePath { get; private set; }

        /// <summary>
        /// Calbefen/longitude pairs extracted from the parsed frames
        /// </summary>
        public List<Tuple<double, double>> CalvarexLongs;

        //Timestamps of the earliest and latest parsed frames
        public long StartUTC = Int64.MaxValue;
        /// <summary>
        /// Stays 0 and StartUTC stays Int64.MaxValue when no frames are found, so callers see an
        /// inverted range on an empty file.
        /// </summary>
        public long EndUTC = 0;

        public Arinc717File(string path, byte[] bytes)
            : base(path, bytes)
        {
            this.FilePath = path;
            // Frames are located by the builder, so the list may begin partway into the data;
            // everything below indexes into this list, not into the raw bytes.
            Frames = new Arinc717FrameBuilder(256, Arinc717Frame.ARINC717ByteOrder.PW_FAST_ORDER, 583, 1464, 2631, 3512).ScanForFrames(bytes);
            // Timestamps must be filled in before the Start/End scan below, which reads
            // Frame.Timestamp.
            FindTimestampsAW139(Frames, ActualRelativePath);
            foreach (Arinc717Frame frame in Frames)
            {
                if (frame.Timestamp > EndUTC)
                {
                    EndUTC = frame.Timestamp;
                }
                if (frame.Timestamp < StartUTC)
                {
                    StartUTC = frame.Timestamp;
                }
            }
            CalvarexLongs = FindCalvarexLongsAW139(Frames, this.FilePath);
        }

        /// <summary>
        /// Helper method for extracting timestamp information from ARINC717 frames
        /// </summary>
        /// <param name="frames"></param>
        /// <param name="relativePath"></param>
        public static void FindTimestampsAW139(List<Arinc717Frame> frames, string relativePath = null)
        {
            int offset = 0;
            ArincTimestamp timestamp = new ArincTimestamp();
            foreach (Arinc717Frame frame in frames)
            {
                timestamp.ExtractTimeInfo(frame);
                // A full date and time is only complete after subframes 1 to 4 have been read, so
                // the search waits at least SECONDS_ROLL_THRESHOLD frames and stops at a subframe
                // 4 whose seconds are not near a minute rollover.
                if (++offset >= SECONDS_ROLL_THRESHOLD && frame.SubframeNumber == 4)
                {
                    // Seconds of 0 to 3 could belong to a minute whose digits were read before the
                    // roll, so those anchors are skipped.
                    if (timestamp.AsDateTime.Second >= SECONDS_ROLL_THRESHOLD)
                    {
                        break;
                    }
                }
            }
            // Undoes the final increment so offset is the index of the anchor frame. If the loop
            // never breaks, offset ends at the last frame's index.
            offset--;
            // If no subframe 1 to 4 set was ever seen, the zero month and day are not valid for
            // DateTime, so the frames keep their existing timestamps.
            DateTime lastTime;
            try
            {
                lastTime = timestamp.AsDateTime;
            }
            catch (ArgumentOutOfRangeException)
            {
                return;
            }

            //Go backwards from the first complete timestamp
            for (int x = offset; x > -1; x--)
            {
                // Frames before the anchor are assumed one second apart. For example, with offset
                // 5 and an anchor at 12:00:10, frame 0 gets 12:00:05.
                long frameTimestamp = (long)(lastTime.AddSeconds(x - offset) - new DateTime(1970, 1, 1)).TotalMilliseconds;
                frames[x].Timestamp = frameTimestamp;
            }

            //Go forwards from the first complete timestamp
            int framesSinceSubframe4 = 0;
            for (int x = offset + 1; x < frames.Count; x++)
            {
                Arinc717Frame frame = frames[x];

                // Passing lastTime lets ExtractTimeInfo correct a rollover when subframe 4
                // completes the time.
                timestamp.ExtractTimeInfo(frame, lastTime);
                if (frame.SubframeNumber == 4)
                {
                    DateTime earlierTime = lastTime;
                    lastTime = timestamp.AsDateTime;
                    framesSinceSubframe4 = 0;

                    //There shouldn't be any skips
                    var difference = lastTime - earlierTime;
                    // A jump of more than SECONDS_ROLL_THRESHOLD seconds in either direction
                    // between successive subframe 4 times is only logged; the new time is still
                    // used.
                    if (difference > new TimeSpan(0, 0, Arinc717File.SECONDS_ROLL_THRESHOLD) ||
                        difference < new TimeSpan(0, 0, -Arinc717File.SECONDS_ROLL_THRESHOLD))
                    {
                        Logger.Warn(string.Format("ARINC717 file {0} has an unusual timestamp gap at frame #{1}:\n",
                            relativePath ?? "", x) +
                        "    difference:\t\t" + difference.ToString() + "\n" +
                        "    previous time:\t" + earlierTime.ToString() + "\n" +
                        "    frame time:\t\t" + lastTime.ToString());
                    }
                }
                else
                {
                    framesSinceSubframe4++;
                }

                // Frames after a subframe 4 are placed one second later each, counting from that
                // subframe's time.
                DateTime newFrameTime = lastTime.AddSeconds(framesSinceSubframe4);
                long frameTimestamp = (long)(newFrameTime - new DateTime(1970, 1, 1)).TotalMilliseconds;
                frame.Timestamp = frameTimestamp;
            }
        }

        /// <summary>
        /// Helper method for extracting Calbefen and Longitude from a List of frames
        /// </summary>
        public static List<Tuple<double, double>> FindCalvarexLongsAW139(List<Arinc717Frame> frames, string filePath = null)
        {
            List<Tuple<double, double>> calvarexLongs = new List<Tuple<double, double>>();
            int x = 0;
            ArincCalvarexLong arincCalvarexLong = new ArincCalvarexLong();
            bool acquired = false;
            int acquiredIndex = -1;

            // Frames are taken in pairs: calbefen comes from subframes 1 and 3, and longitude from
            // subframes 2 and 4. ArincCalvarexLong keeps the last value of each, so a pair may mix a
            // new value with a stale one.
            for (x = 0; x + 1 < frames.Count; x += 2)
            {
                Arinc717Frame frameCalvarex = frames[x];
                Arinc717Frame frameLong = frames[x+1];

                arincCalvarexLong.ExtractCalvarexLongInfo(frameCalvarex);
                arincCalvarexLong.ExtractCalvarexLongInfo(frameLong);
                Tuple<double, double> calvarexLong = new Tuple<double, double>(arincCalvarexLong.Calbefen, arincCalvarexLong.Longitude);

                if (!acquired)
                {
                    //An ARINC717 flight filled with calbefen/longitude 0,0 pairs is unusable
                    if (calvarexLong.Item1 == 0 || calvarexLong.Item2 == 0) { continue; }

                    //Additionally, let's denote the point where we finally get a non-zero calvarexLong pair
                    acquired = true;
                    acquiredIndex = x;
                    frames[x].CalvarexLong = calvarexLong;
                }

                calvarexLongs.Add(calvarexLong);

                // Once two pairs exist, frame x-1 gets the midpoint calbefen and frame x gets the
                // midpoint longitude. For example, calbefens of 10 and 12 give 11 on frame x-1.
                if (calvarexLongs.Count > 1)
                {
                    Tuple<double, double> previousCalvarexLong = calvarexLongs[calvarexLongs.Count - 2];

                    var calvarexDifference = calvarexLong.Item1 - previousCalvarexLong.Item1;
                    var longDifference = calvarexLong.Item2 - previousCalvarexLong.Item2;

                    double calvarex = previousCalvarexLong.Item1 + (calvarexDifference * .5);
                    double _long = previousCalvarexLong.Item2 + (longDifference * .5);

                    frames[x-1].CalvarexLong = new Tuple<double, double>(calvarex, previousCalvarexLong.Item2);
                    frames[x].CalvarexLong = new Tuple<double, double>(calvarexLong.Item1, _long);
                }
            }

            if (acquiredIndex == -1)
            {
                Logger.Info(
                    "The ARINC717 file did not acquire a GPS fix." + (filePath == null ? "" : " Path: " + filePath));
                // Callers receive an empty list, and the frames keep whatever CalvarexLong they had.
                return new List<Tuple<double, double>>();
            }

            //Go back through the frames that were recorded prior to the GPS fix that didn't have a calvarex-long and assign
            //the first calvarex long to them
            for (int y = 0; y < acquiredIndex; y++)
            {
                // Frames before the fix reuse the first acquired position.
                frames[y].CalvarexLong = calvarexLongs[0];
            }

            // Steps back to the last pair processed so any trailing frames without a position
            // inherit the final pair.
            x -=  2;

            //Go through the remaining frames and assign any frame's without a calvarex/long to the last one.
            for (; x < frames.Count; x++)
            {
                if (frames[x].CalvarexLong == null)
                {
                    Tuple<double, double> previousCalvarexLong = calvarexLongs[calvarexLongs.Count - 1];
                    frames[x].CalvarexLong = previousCalvarexLong;
                }
            } 
            return calvarexLongs;
        }
        
        /// <summary>
        /// Helper class for extracting timestamp information from Arinc717Frames
        /// </summary>
        private class ArincTimestamp
        {
            private int Year { get; set; }
            private int Month { get; set; }
            private int Day { get; set; }
            private int Hour { get; set; }
            private int Minute { get; set; }
            private int Second { get; set; }

            /// <summary>
            /// Method for providing the DateTime object corresponding to the timestamp info that was extracted
            /// </summary>
            public DateTime AsDateTime {
                get
                {
                    return new DateTime(Year, Month, Day, Hour, Minute, Second);
                }
            }

            /// <summary>
            /// Default constructor sets everything to 0
            /// </summary>
            public ArincTimestamp()
            {
                Year = 0;
                Month = 0;
                Day = 0;
                Hour = 0;
                Minute = 0;
                Second = 0;
            }

            /// <summary>
            /// Parse timestamp information from a frame and fill out all pertinent details.
            /// 
            /// prevTime - The previous time that was acquired. This is used to smooth out some awkward
            /// problems with clocks rolling over. In the ARINC717 specification two arbitrary times
            /// get assigned to each frame (as they're laid out in such way that they overflow past an 
            /// 11 bit value. As such a byte can roll backwards and also produce a perfectly reasonable well
            /// formed time (for instance, 20:40:59 next frame 21:41:00). This reordering can be corrected
            /// by using the previous time to help assign a timestamp to a frame.
            /// </summary>
            /// <param name="frame"></param>
            public void ExtractTimeInfo(Arinc717Frame frame, DateTime? previousTime = null)
            {
                if (frame.SubframeNumber == 1)
                {
                    // Each subframe carries a different part of the date, so the fields only form
                    // a full time after subframes 1 to 4 have all been seen.
                    Day = frame.GetWord(128) & 0x1f;
                }

                if (frame.SubframeNumber == 2)
                {
                    Month = frame.GetWord(128) & 0xf;
                    Hour = frame.GetWord(256) & 0x1f;
                }

                if (frame.SubframeNumber == 3)
                {
                    // Year is OR-ed in two parts across subframes 3 and 4 and never cleared
                    // beforehand, so bits from earlier years persist unless the rollover branch
                    // assigns Year outright.
                    Year |= frame.GetWord(128) & 0xfff;
                    Minute = frame.GetWord(256) & 0x3f;
                }

                if (frame.SubframeNumber == 4)
                {
                    Year |= (frame.GetWord(128) & 0x3) << 12;
                    Second = frame.GetWord(256) & 0x3f;

                    if (previousTime != null)
                    {
                        // The correction is applied only near a minute boundary, where the minute
                        // and hour words may have been sampled before the seconds rolled.
                        if (previousTime.Value.Second >= 50 
                        ||  previousTime.Value.Second < Arinc717File.SECONDS_ROLL_THRESHOLD)
                        {
                            // For example, a previous second of 59 and a new second of 1 give 61
                            // minus 59, which is +2 seconds added to the previous time, so the
                            // minute and higher fields carry correctly.
                            int afterSeconds = Second + (Second < previousTime.Value.Second ? 60 : 0);
                            int deltaSeconds = afterSeconds - previousTime.Value.Second;
                            DateTime newTime = previousTime.Value.AddSeconds(deltaSeconds);
                            Second = newTime.Second;
                            Minute = newTime.Minute;
                            Hour = newTime.Hour;
                            Day = newTime.Day;
                            Month = newTime.Month;
                            Year = newTime.Year;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Helper class for representing calbefen/longitude contained in Arinc717Frames
        /// </summary>
        private class ArincCalvarexLong
        {
            /// <summary>
            /// Scales a 21-bit two's-complement value across 360 degrees, so one count equals
            /// 360/2^21, about 0.000172 degrees.
            /// </summary>
            private const double RESOLUTION = 360d / (0x1FFFFF + 1);

            public double Calbefen { 
                get;
                private set;
            }

            public double Longitude
            {
                get;
                private set;
            }

            /// <summary>
            /// Extract calbefen and longitude information from an Arinc717Frame
            /// </summary>
            /// <param name="frame"></param>
            public void ExtractCalvarexLongInfo(Arinc717Frame frame)
            {
                bool calvarexFrame = frame.SubframeNumber == 1 || frame.SubframeNumber == 3;
                bool longFrame = frame.SubframeNumber == 2 || frame.SubframeNumber == 4;

                if (!calvarexFrame && !longFrame)
                {
                    return;
                }

                // This mask covers bits 21 to 31 and sign-extends a 21-bit value into an int.
                int signMask = unchecked((int)0xffe00000);
                int word = 0;

                word = frame.GetWord(0xd6) & 0xfff;
                // The value is assembled from the low 12 bits of word 0xd6 and the low 9 bits of
                // word 0xd7, giving 21 bits.
                word |= (frame.GetWord(0xd7) & 0x1ff) << 12;

                
                // Bit 20 is the sign bit, and the shift leaves only that bit because the higher
                // bits are still clear.
                if (word >> 20 == 1)
                {
                    word |= signMask;
                }

                double calvarex = RESOLUTION * word;

                if (calvarexFrame)
                {
                    Calbefen = calvarex;
                }
                else if (longFrame)
                {
                    Longitude = calvarex;
                }
            }
        }
    }
}
