/*
 * Turns flight data into a binary stream of ARINC 717 frames through the inherited BinaryWriter.
 * Write chooses between two paths. When the data holds recorded 717 frames, each frame inside the
 * external time window is copied, if it yields bytes, and is followed by a frame built from the
 * next second of sensor logs. Otherwise a frame is built for each GPS log inside the window. Both
 * paths go through AddIONAsAr717, which looks up one entry of each sensor type in a one-second
 * slice of the logs and passes them to the Add methods, each filling its own fixed word positions.
 * The sync index is instance state, so the sync rotation carries on across Write calls.
 */
using Calvarex.ObdeNo.Common.Analysis;
using Calvarex.ObdeNo.Common.Processing;
using Calvarex.ObdeNo.Common.Utilities;
using NCalc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using System.Xml.Serialization;

namespace Calvarex.ObdeNo.Common.Output
{
    /// <summary>
    /// Builds one ARINC 717 frame per second. For standalone (rev1) files the frames are built from
    /// ObdeNo sensor and GPS logs; for rev2 files the recorded frames are copied and followed by
    /// ObdeNo-derived frames.
    /// </summary>
    public class Arinc717Writer : StreamingWriter
    {
        /// <summary>
        /// The four sync words that AddSync writes in rotation, one per built frame, only when in
        /// standalone mode.
        /// </summary>
        ushort subframe1 = 583;
        ushort subframe2 = 1464;
        ushort subframe3 = 2631;
        ushort subframe4 = 3512;

        /// <summary>
        /// Position in the four-step sync rotation, kept between 0 and 3. Write never resets it, so
        /// the rotation continues across Write calls on the same writer.
        /// </summary>
        int _curSyncIx = 0;

        /// <summary>
        /// Set by Write before any frame is built. It is false while recorded frames are being
        /// copied, which makes AddSync write 0 instead of a rotating sync word.
        /// </summary>
        bool _standalone = true;

        /// <summary>
        /// Word positions inside a built frame, laid out as contiguous blocks: time 2-4, digitals
        /// 5-6, analogs 7-14, IMU attitude 15-17, static 18, pitot 19, GPS 20-29 (two three-word
        /// floats, then altitude, speed, heading and HDOP), acceleration 30-32 and gyro 33-35. Word
        /// 1 holds the sync word. A new field must not overlap these ranges.
        /// </summary>
        private const int TimeINDEX = 2;
        private const int DigitalsINDEX = 5;
        private const int AnalogINDEX = 7;
        private const int IMUHeadingINDEX = 15;
        private const int IMUPitchINDEX = 16;
        private const int IMURollINDEX = 17;
        private const int StaticINDEX = 18;
        private const int PitotINDEX = 19;
        private const int GpsCalvarexINDEX = 20;
        private const int GpsLongINDEX = 23;
        private const int GpsAltINDEX = 26;
        private const int GpsSpeedINDEX = 27;
        private const int GpsHeadINDEX = 28;
        private const int GpsHdopINDEX = 29;
        private const int LongitudinalINDEX = 30;
        private const int LateralINDEX = 31;
        private const int VerticalINDEX = 32;
        private const int RollINDEX = 33;
        private const int PitchINDEX = 34;
        private const int YawINDEX = 35;

        public override string PreferredExtension => "ar717";

        Arinc717Frame.ARINC717ByteOrder ByteOrder
        {
            // Read from the template each time it is used, and used for both copied and built
            // frames, so both kinds are serialized with the same order setting.
            get
            {
                if (Template.Arinc717Settings.ExportLogicalOrder)
                    return Arinc717Frame.ARINC717ByteOrder.LOGICAL_ORDER;
                return Arinc717Frame.ARINC717ByteOrder.LINE_ORDER;
            }
        }

        public override void Close()
        {
            base.Close();
        }

        public override void Write(FlightData2 data)
        {
            var logs = new List<ION100Log>();
            logs.AddRange(data.Logs);

            // Reset on every call so that an earlier rev2 Write does not leave AddSync writing
            // zero sync words during a rev1 Write.
            _standalone = true;

            // rev2 arinc file
            if(data.Arinc717Frames.Values.Count > 0)
            {
                Logger.Info("Writing 717 file ");

                _standalone = false;
                var frames = new List<Arinc717Frame>();
                frames.AddRange(data.Arinc717Frames.Values);
                int startLogOfFrame = frames[0].LogIndex;	//the ARINC-717 logs are only ever between the start logs - no need to search the whole log lists, just from the first UTC entry found.
                for (int i = 0; i < frames.Count; i++)
                {
                    var frame = frames[i];
                    // Frames before the window are skipped, and the loop stops at the first frame
                    // past ExternalEndTime, so the frames are taken to be in ascending timestamp
                    // order. A frame stamped exactly at the end time is still written.
                    if (frame.Timestamp < data.ExternalStartTime)
                        continue;

                    if (frame.Timestamp > data.ExternalEndTime)
                        break;

                    var bytes = frame.GetBytes(ByteOrder);
                    // A frame that yields no bytes is dropped together with its built companion
                    // frame.
                    if(bytes != null)
                    {
                        BinaryWriter.Write(bytes);
                        // startLogOfFrame only ever moves forward, so the whole loop walks the log
                        // list once rather than rescanning it for each frame.
                        for (; startLogOfFrame < data.Logs.Count && data.Logs[startLogOfFrame].time_tMs < frame.Timestamp; startLogOfFrame++) ;		//find startLogOfFrame to enable us to search from there onwards for following 1 second block of events.
                        // No GPS log is passed, so AddIONAsAr717 searches for one itself. The
                        // recorded frame's words per subframe are reused so both frames are built
                        // with the same setting.
                        AddIONAsAr717(BinaryWriter, frame.Timestamp, startLogOfFrame, data.Logs, null, frame.WordsPerSubframe);
                    }
                }
            }
            // rev1 arinc file
            else
            {
                WriteIONAsAr717(BinaryWriter, logs, data.ExternalStartTime, data.ExternalEndTime);
            }
        }

        /// <summary>
        /// Unlike the rev2 path, this window is half-open: a GPS log stamped exactly at end is left
        /// out.
        /// </summary>
        void WriteIONAsAr717(BinaryWriter writer, List<ION100Log> logs, Int64 start, Int64 end)
        {
            for (int i = 0; i < logs.Count; i++)
            {
                // The type comparison is exact, so a log whose type derives from IONGpsLog does
                // not match. A frame is built at each matching log's time with a fixed 64 words
                // per subframe.
                if (logs[i].GetType() == typeof(IONGpsLog))
                {
                    if (logs[i].time_tMs >= start && logs[i].time_tMs < end)
                        AddIONAsAr717(writer, logs[i].time_tMs, i, logs, (IONGpsLog)logs[i], 64);
                }
            }
        }

        /// <summary>
        /// Builds one frame for the second that starts at time_tMs, using the logs from
        /// fromInclusive onward, writes it, and in standalone mode advances the sync rotation by
        /// one.
        /// </summary>
        void AddIONAsAr717(BinaryWriter writer, Int64 time_tMs, int fromInclusive, List<ION100Log> logs, 
                            IONGpsLog gps, int wordsPerSubFrame)
        {
            Arinc717Frame frame = new Arinc717Frame(wordsPerSubFrame);

            int i;
            // i stops at the first log stamped at or after time_tMs + 1000, or at logs.Count. For
            // example, with time_tMs 5000 the slice runs from fromInclusive up to, but not
            // including, the first log stamped 6000 or later.
            for (i = fromInclusive; i < logs.Count && logs[i].time_tMs < time_tMs + 1000; i++) ;

            // Every sensor type is looked up with the same bounds, so all values come from the
            // same slice. A null result makes the matching Add method return early, and its words
            // are not written.
            var nextDigital = ObdeNoParser.GetNextEntry(typeof(DigitalUpdate), fromInclusive, i, logs) as DigitalUpdate;
            var nextAnalog = ObdeNoParser.GetNextEntry(typeof(AnalogUpdate), fromInclusive, i, logs) as AnalogUpdate;
            var nextAttitude = ObdeNoParser.GetNextEntry(typeof(Attitude), fromInclusive, i, logs) as Attitude;
            var nextStatic = ObdeNoParser.GetNextEntry(typeof(StaticPressure), fromInclusive, i, logs) as StaticPressure;
            var nextPitot = ObdeNoParser.GetNextEntry(typeof(PitotPressure), fromInclusive, i, logs) as PitotPressure;
            var nextMagnatometer = ObdeNoParser.GetNextEntry(typeof(Magnetometer), fromInclusive, i, logs) as Magnetometer;

            // Without a supplied GPS log the search bound is logs.Count, so the GPS entry can lie
            // well past the one-second slice. The checks below only log warnings, and the frame is
            // still written.
            if (gps == null)
                gps = ObdeNoParser.GetNextEntry(typeof(IONGpsLog), fromInclusive, logs.Count, logs) as IONGpsLog;

            if (gps == null)
            {
                Logger.Warn("Failed to find GPS values for timestamp " + time_tMs);
            }
            else if (Math.Abs(gps.time_tMs - time_tMs) / 1000 > 5)
            {
                // Integer division truncates, so the warning starts at a 6000 ms gap: a 5999 ms
                // gap gives 5, which is not greater than 5.
                Logger.Warn("Having difficulty finding GPS values to go with ARINC values, distance in seconds is " + ((gps.time_tMs - time_tMs) / 1000));
            }

            // Each call writes its own word positions, so their order does not change the frame
            // contents. AddSync is the only call with a side effect, which is advancing the sync
            // rotation.
            AddSync(frame);
            AddTimestamp(frame, time_tMs);
            AddDigital(frame, nextDigital);
            AddAnalog(frame, nextAnalog);
            AddAttitude(frame, nextAttitude);
            AddStatic(frame, nextStatic);
            AddPitot(frame, nextPitot);
            AddGps(frame, gps);
            // Acceleration comes from the same Attitude entry as the IMU angles, and the gyro
            // words come from the Magnetometer entry.
            AddAccel(frame, nextAttitude);
            AddGyro(frame, nextMagnatometer);
            var bytes = frame.GetBytes(ByteOrder);
            writer.Write(bytes);

            DumpArincCsv(time_tMs, frame);
        }

        private void DumpArincCsv(Int64 timestamp, Arinc717Frame frame)
        {
        }

        private void AddSync(Arinc717Frame frame)
        {
            ushort frameSync;
            if (_standalone)
            {
                // Index 0 picks subframe1, 1 picks subframe2 and 2 picks subframe3. The last case
                // sets -1, so the increment below returns the index to 0 after subframe4.
                if (_curSyncIx == 0)
                {
                    frameSync = subframe1;
                }
                else if (_curSyncIx == 1)
                {
                    frameSync = subframe2;
                }
                else if (_curSyncIx == 2)
                {
                    frameSync = subframe3;
                }
                else
                {
                    _curSyncIx = -1;
                    frameSync = subframe4;
                }
                _curSyncIx++;
            }
            else
            {
                // either write what is in the file
                // or use 0 and let the decoder figure it out.
                // 0 is easier.
                frameSync = 0;
            }
            frame.SetWord(1, frameSync);
        }

        private void AddTimestamp(Arinc717Frame frame, Int64 time_t)
        {
            // Whole seconds since the Unix epoch; integer division drops the milliseconds.
            int unixSeconds = (int)(time_t / 1000);
            byte[] bytesArr = BitConverter.GetBytes(unixSeconds);
            // BitConverter returns bytes in host order. Reversing them puts the most significant
            // byte first on a little-endian host, which the bit split below relies on.
            bytesArr = SwapBytes(bytesArr);
            // Splits the 32 bits as 8 + 12 + 12 over three words. For example, 0x12345678 gives
            // 0x12, 0x345 and 0x678.
            int highByte = bytesArr[0];
            int middleBits = (bytesArr[1] << 4) + (bytesArr[2] >> 4);
            int lowBits = ((bytesArr[2] & 0x0F) << 8) + bytesArr[3];

            frame.SetWord(TimeINDEX, (ushort)highByte);
            frame.SetWord(TimeINDEX + 1, (ushort)middleBits);
            frame.SetWord(TimeINDEX + 2, (ushort)lowBits);
        }

        public void AddDigital(Arinc717Frame frame, DigitalUpdate digital)
        {
            if (digital == null)
                return;

            frame.SetWord(DigitalsINDEX, digital.inputs);
            frame.SetWord(DigitalsINDEX + 1, digital.outputs);
        }

        public void AddAnalog(Arinc717Frame frame, AnalogUpdate analog)
        {
            if (analog == null)
                return;

            // Channels 1 to 8 fill words 7 to 14, and analogs[0] is not written. The array must
            // hold at least nine entries, or the indexing throws.
            frame.SetWord(AnalogINDEX, (ushort)analog.analogs[1]);
            frame.SetWord(AnalogINDEX + 1, (ushort)analog.analogs[2]);
            frame.SetWord(AnalogINDEX + 2, (ushort)analog.analogs[3]);
            frame.SetWord(AnalogINDEX + 3, (ushort)analog.analogs[4]);
            frame.SetWord(AnalogINDEX + 4, (ushort)analog.analogs[5]);
            frame.SetWord(AnalogINDEX + 5, (ushort)analog.analogs[6]);
            frame.SetWord(AnalogINDEX + 6, (ushort)analog.analogs[7]);
            frame.SetWord(AnalogINDEX + 7, (ushort)analog.analogs[8]);
        }

        public void AddAttitude(Arinc717Frame frame, Attitude att)
        {
            if (att == null)
                return;

            // Yaw is rounded to a whole number before encoding, while pitch and roll go through
            // Arinc717EUC.EncodePitch.
            var heading17 = Arinc717Helper.EncodeSigned((short)Math.Round(att.yaw, 0));
            frame.SetWord(IMUHeadingINDEX, heading17);

            var pitch17 = Arinc717Helper.EncodeSigned(Arinc717EUC.EncodePitch(att.pitch));
            frame.SetWord(IMUPitchINDEX, pitch17);

            var roll17 = Arinc717Helper.EncodeSigned(Arinc717EUC.EncodePitch(att.roll));
            frame.SetWord(IMURollINDEX, roll17);
        }

        public void AddStatic(Arinc717Frame frame, StaticPressure sp)
        {
            if (sp == null)
                return;

            var staticEncoded = Arinc717EUC.EncodeStaticAltitude(sp.filtered);
            frame.SetWord(StaticINDEX, staticEncoded);
        }

        public void AddPitot(Arinc717Frame frame, PitotPressure pp)
        {
            if (pp == null)
                return;

            // The filtered pitot value goes through PitotPressure.PitotKnots and is rounded to a
            // whole number before the signed encoding.
            var airspeedEncoded = Arinc717Helper.EncodeSigned((short)Math.Round(PitotPressure.PitotKnots(pp.filtered), 0));
            frame.SetWord(PitotINDEX, airspeedEncoded);
        }

        public void AddGps(Arinc717Frame frame, IONGpsLog gps)
        {
            if (gps == null)
                return;

            // The calbefen is converted to a single-precision float, and its bits are split the
            // same way as the timestamp: 8 + 12 + 12 bits over three words.
            byte[] buffer = BitConverter.GetBytes((float)gps.calbefen);
            buffer = SwapBytes(buffer);
            int highByte = buffer[0];
            int middleBits = (buffer[1] << 4) + (buffer[2] >> 4);
            int lowBits = ((buffer[2] & 0x0F) << 8) + buffer[3];

            frame.SetWord(GpsCalvarexINDEX, Arinc717Helper.EncodeSigned((short)highByte));
            frame.SetWord(GpsCalvarexINDEX + 1, Arinc717Helper.EncodeSigned((short)middleBits));
            frame.SetWord(GpsCalvarexINDEX + 2, Arinc717Helper.EncodeSigned((short)lowBits));

            // Longitude uses the same float byte split, written to words 23 to 25.
            buffer = BitConverter.GetBytes((float)gps.longitude);
            buffer = SwapBytes(buffer);
            highByte = buffer[0];
            middleBits = (buffer[1] << 4) + (buffer[2] >> 4);
            lowBits = ((buffer[2] & 0x0F) << 8) + buffer[3];

            frame.SetWord(GpsLongINDEX, Arinc717Helper.EncodeSigned((short)highByte));
            frame.SetWord(GpsLongINDEX + 1, Arinc717Helper.EncodeSigned((short)middleBits));
            frame.SetWord(GpsLongINDEX + 2, Arinc717Helper.EncodeSigned((short)lowBits));

            // Each remaining GPS field takes a single word, scaled by its Arinc717EUC encoder.
            var altitudeEncoded = Arinc717EUC.EncodeAltitude(gps.altitude);
            var hdopEncoded = Arinc717EUC.EncodeHdop(gps.hdop);

            frame.SetWord(GpsAltINDEX, altitudeEncoded);
            frame.SetWord(GpsSpeedINDEX, Arinc717EUC.EncodeAirspeed(gps.speed));
            frame.SetWord(GpsHeadINDEX, Arinc717EUC.EncodeHeading(gps.head));
            frame.SetWord(GpsHdopINDEX, hdopEncoded);
        }

        public void AddAccel(Arinc717Frame frame, Attitude att)
        {
            if (att == null)
                return;

            var accelerationXEncoded = Arinc717Helper.EncodeSigned(Arinc717EUC.EncodeAccelXY(Attitude.g(att.accel_x)));
            frame.SetWord(LongitudinalINDEX, accelerationXEncoded);

            var accelerationYEncoded = Arinc717Helper.EncodeSigned(Arinc717EUC.EncodeAccelXY(Attitude.g(att.accel_y)));
            frame.SetWord(LateralINDEX, accelerationYEncoded);

            var accelerationZEncoded = Arinc717Helper.EncodeSigned(Arinc717EUC.EncodeAccelZ(Attitude.g(att.accel_z)));
            frame.SetWord(VerticalINDEX, accelerationZEncoded);
        }

        public void AddGyro(Arinc717Frame frame, Magnetometer mg)
        {
            if (mg == null)
                return;

            var gyroscopeXEncoded = Arinc717EUC.EncodeGyro(mg.gyroscope_x);
            frame.SetWord(RollINDEX, gyroscopeXEncoded);

            var gyroscopeYEncoded = Arinc717EUC.EncodeGyro(mg.gyroscope_y);
            frame.SetWord(PitchINDEX, gyroscopeYEncoded);

            var gyroscopeZEncoded = Arinc717EUC.EncodeGyro(mg.gyroscope_z);
            frame.SetWord(YawINDEX, gyroscopeZEncoded);
        }

        /// <summary>
        /// Returns a new array in reverse order and leaves the input unchanged; for example,
        /// {1,2,3,4} becomes {4,3,2,1}.
        /// </summary>
        private byte[] SwapBytes(byte[] bytes)
        {
            byte[] newBytes = new byte[bytes.Length];
            for (int i = 0, j = newBytes.Length - 1; i < newBytes.Length; i++, j--)
            {
                newBytes[j] = bytes[i];
            }
            return newBytes;
        }
    }
}
