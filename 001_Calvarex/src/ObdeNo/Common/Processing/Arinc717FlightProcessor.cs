/*
 * Feeds a list of ARINC 717 frames into the FlightProcessor2 pipeline. The constructor sets the
 * flight span from the first to the last frame's timestamp. ProcessFlightData, called with a time
 * window, hands each frame inside it to FlightData and emits GPS and terrain elevation values from
 * frames that carry a position. NextFlightData covers the whole external window in one call.
 */
using System.Collections.Generic;
using Calvarex.ObdeNo.Common.Translations;
using Calvarex.ObdeNo.Common.Helper;
using Calvarex.ObdeNo.Common.REST;

namespace Calvarex.ObdeNo.Common.Processing
{
    public class Arinc717FlightProcessor : FlightProcessor2
    {
        /// <summary>
        /// Needs at least one frame, because the first and last entries are indexed directly; an
        /// empty list throws.
        /// </summary>
        public Arinc717FlightProcessor(List<Arinc717Frame> frames, TranslationTemplate template, VehicleInfo vehicleInfo) : base(template)
        {
            Arinc717Frames = frames;
            FlightData = new FlightData2()
            {
                StartTime = Arinc717Frames[0].Timestamp,
                EndTime = Arinc717Frames[Arinc717Frames.Count - 1].Timestamp
            };
        }

        protected override void ProcessFlightData(long timeLower, long timeUpper)
        {
            foreach (var frame in Arinc717Frames)
            {
                // Both bounds are exclusive, so a frame stamped exactly at timeLower or timeUpper
                // is skipped.
                if (frame.Timestamp > timeLower && frame.Timestamp < timeUpper)
                {
                    FlightData.AddArinc717Frame(frame);
                    if (frame.CalvarexLong != null)
                    {
                        AddValue("gps", "GPS_CALVAREX", frame.Timestamp, frame.CalvarexLong.Item1);
                        AddValue("gps", "GPS_LON", frame.Timestamp, frame.CalvarexLong.Item2);
                        // Elevation is only emitted for frames that also carry a position, scaled
                        // by ELEVATION_MULTIPLIER.
                        if (frame.ElevationM != null)
                        {
                            AddValue("gps", "TERRAIN_ELEVATION", frame.Timestamp, frame.ElevationM * ELEVATION_MULTIPLIER);
                        }
                    }
                }
            }
        }

        public override FlightData2 NextFlightData()
        {
            if (mTimePointer == 0) mTimePointer = ExternalStart;
            // The window starts at ExternalStart and has length ExternalEnd minus ExternalStart,
            // whatever mTimePointer held, so a repeat call covers the same span.
            var result = CreateFlightData2(ExternalStart, ExternalEnd - ExternalStart);
            mTimePointer = ExternalEnd;
            return result;
        }

    }
}
