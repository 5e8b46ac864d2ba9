/*
 * Writes a text listing of the stored ARINC 717 frames. Each frame adds its running position and
 * subframe number. A frame that has a superframe value and is subframe 1 first starts a new line
 * with its UTC time, frame count and superframe.
 */
using System;
using System.IO;
using Calvarex.ObdeNo.Common.Processing;

namespace Calvarex.ObdeNo.Common.Output
{
    public class Arinc717DescriptionWriter : StreamingWriter
    {
        public override string PreferredExtension
        {
            get { return "717desc"; }
        }

        public override void Write(FlightData2 data)
        {
            int count = 0;
            foreach (Arinc717Frame frame in data.Arinc717Frames.Values)
            {
                count++;
                if (frame.SuperFrame != null && frame.SubframeNumber == 1)
                {
                    // Frame timestamps are milliseconds since 1970 UTC.
                    DateTime timestamp = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(frame.Timestamp);
                    StreamWriter.Write("\n{0}   ", timestamp.ToString("yyyy'/'MM'/'dd HH:mm:ss"));
                    StreamWriter.Write("{0}:{1}   ", frame.FrameCount.ToString().PadLeft(5, ' '), frame.SuperFrame.ToString().PadRight(3, ' '));
                }
                StreamWriter.Write("{0}: sf: {1}", count.ToString().PadLeft(5, ' '), frame.SubframeNumber);
            }
        }
    }
}
