/*
 * Turns ARINC 573/717 log entries into hex text for display. ParseSome717 drives the work: it
 * clears frames_, has GetSomeFrames pack every four consecutive messages into one frame's raw
 * bytes, decodes each frame into words with Util.Get573Frame, and passes each decoded frame to
 * Dump2GUI. Dump2GUI sends each line as an informational event and also appends it to debug_,
 * which ParseSome717 resets and then returns. frames_ and debug_ are instance state that each call
 * to ParseSome717 rebuilds.
 */
using System;
using System.Collections.Generic;

namespace Calvarex.ObdeNo.Common
{
    /// <summary>
    /// Parses sample ArInc data to be displayed on the console
    /// </summary>
    public class ArIncParser
    {
        private string DateFormat = "yyyy-MM-dd HH:mm:ss";
		private List<Frame> frames_ = new List<Frame>();

        public string debug_ = string.Empty;

        public class Frame
        {
            public int time_t;
            /// <summary>
            /// 64 * 12 / 8 = 96 bytes, filled from the four messages of one group; any data past
            /// byte 96 is not copied.
            /// </summary>
            public byte[] rawBytes = new byte[64 * 12 / 8]; // 64, 12-bit words;  8 bits/byte
            public Int16[] words;         // cleaned ARINC 573/717 words  [Use words.Length for length]
        }

        /// <summary>
        /// Sample the arinc data for display
        /// </summary>
        /// <param name="arinc">converted log entries</param>
        /// <returns> displayable debug - GUI interface could change</returns>
        internal string ParseSome717(List<ION100Log> arinc)
        {
	        // Clearing first matters because GetSomeFrames appends to frames_ rather than
	        // replacing it.
	        frames_.Clear();
	        GetSomeFrames(arinc);
	        // frames_ is cleared first, so only the frames from this call are decoded.
	        foreach (Frame frame in frames_)
	        {
		        frame.words = Util.Get573Frame(frame.rawBytes);
	        }

            debug_ = string.Empty;
	        for (int i = 0; i < frames_.Count; i++)
	        {
		        if (frames_[i].words == null) { continue; }
		        Dump2GUI(frames_[i].time_t, frames_[i].words);
	        }
	        return debug_;
        }

	    internal List<Frame> GetSomeFrames(List<ION100Log> arinc)
	    {
            // With fewer than four messages no frame can be built, so frames_ is returned
            // unchanged.
            if (arinc.Count < 4) 
            {
                EventRouter.Instance.FireGeneric(eventTypeIds.informational, "No complete ArInc 717 frames found");
                return frames_;
            }

		    // Works on the caller's list, removing from its end. For example, 10 entries become 8.
		    while (arinc.Count % 4 != 0)
		    {
			    Logger.Warn("Wrong number of messages to assemble frames (expecting multiple of 4); removing last one");
			    arinc.RemoveAt(arinc.Count - 1);
		    }
		    // Keeps only the newest 16 entries, at most four frames. Removing from the front keeps
		    // the count a multiple of four.
		    while (arinc.Count > 16)
		    {
			    arinc.RemoveAt(0);
		    }

		    int j = 0;
		    Frame frame = new Frame();
		    for (int i = 0; i < arinc.Count; ++i)
		    {
			    if (arinc[i] is Arinc717)
			    {
				    Arinc717 a = arinc[i] as Arinc717;
				    // Each index divisible by four starts a new frame. The frame's time is the
				    // first message's milliseconds, truncated to whole seconds.
				    if (i % 4 == 0)
				    {
					    j = 0;
					    frame = new Frame();
					    frames_.Add(frame);
					    frame.time_t = (int)(a.time_tMs / 1000);
				    }
				    // j is not reset between the four messages, so their data bytes join end to
				    // end in rawBytes.
				    for (int k = 0; k < a.data.Length && j < frame.rawBytes.Length; ++k, ++j)
				    {
					    frame.rawBytes[j] = a.data[k];
				    }
			    } else if (arinc[i] is Arinc717Rev2)
			    {
				    Arinc717Rev2 a = arinc[i] as Arinc717Rev2;
				    if (i % 4 == 0)
				    {
					    j = 0;
					    frame = new Frame();
					    frames_.Add(frame);
					    frame.time_t = (int)(a.time_tMs / 1000);
				    }
				    for (int k = 0; k < a.Data.Length && j < frame.rawBytes.Length; ++k, ++j)
				    {
					    frame.rawBytes[j] = a.Data[k];
				    }
			    }
		    }
		    return frames_;
	    }

		private void Dump2GUI(int time_t, Int16[] frame)
		{
			// A decoded frame must hold exactly 64 words; anything else is reported and skipped.
			if(frame == null || frame.Length != 64) 
			{
				Logger.Error("Ignore corrupt ArInc frame passed to Dump2GUI()");
                EventRouter.Instance.FireGeneric(eventTypeIds.informational, "Unable to process ArInc frame");
				return;
			}
			// time_t is read as seconds since 1970-01-01.
			DateTime date = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(time_t);
            // The first word of the frame is shown as the sub-frame ID.
            EventRouter.Instance.FireGeneric(eventTypeIds.informational, "\r\n" + date.ToString(DateFormat) +  " ArInc sub-frame ID: 0x" + frame[0].ToString("X"));

			System.Text.StringBuilder line = new System.Text.StringBuilder();
			for (int n = 0; n < frame.Length; ++n)
			{
				// Flushes every eight words, so 64 words give eight lines; the last line is
				// flushed after the loop.
				if (n != 0 && n % 8 == 0)
				{
                    EventRouter.Instance.FireGeneric(eventTypeIds.informational, line.ToString());
                    debug_ += "| " + line.ToString() + "\r\n"; 
					line = new System.Text.StringBuilder();
				}

				// Pads to three hex digits to suit 12-bit words. For example, 0x5 becomes "005"
				// and 0xA3 becomes "0A3".
				if (frame[n] < 16)
				{
					line.Append("00" + frame[n].ToString("X") + " ");
				}
				else if (frame[n] < 256)
				{
					line.Append("0" + frame[n].ToString("X") + " ");
				}
				else
				{
					line.Append(frame[n].ToString("X") + " ");
				}
			}
            EventRouter.Instance.FireGeneric(eventTypeIds.informational, line.ToString());
            debug_ += "| " + line.ToString() + "\r\n"; 
		}
	}
}
