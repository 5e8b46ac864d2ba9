/*
 * Turns the device's time-ordered logs into flight data for one time window at a time, acting as
 * the data source for the base class's CreateFlightData2, which creates a fresh FlightData and
 * then calls ProcessFlightData with the padded window bounds. Each log inside the window is sent
 * to a type-specific handler, which converts units and writes named values into data groups
 * through AddValue. The handler also builds the ARINC 717 frames that the base class reads right
 * after this call returns, extracts ARINC 429 words, and flushes the values buffered by the serial
 * port processors. The vertical-speed calculators and the G filter are fields, so their state
 * carries over from one window to the next.
 */
using Calvarex.ObdeNo.Common.REST;
using Calvarex.ObdeNo.Common.Translations;
using Calvarex.ObdeNo.Common.Translations.Ports;
using Calvarex.ObdeNo.Common.Utilities;

using System;
using System.Collections.Generic;

namespace Calvarex.ObdeNo.Common.Processing
{
    internal class ObdeNoFlightProcessor :
        FlightProcessor2
    {
        /// <summary>
        /// Runs after the base constructor, which has already registered the ARINC 717 processors
        /// in ParameterProcessors. Each registration here uses Dictionary.Add, so a key already
        /// registered by an earlier step throws.
        /// </summary>
        public ObdeNoFlightProcessor(ObdeNoData iodata, TranslationTemplate template, VehicleInfo vehicle) : base(template)
        {
            mObdeNoData = iodata;

            // DataRemains and NextFlightData in the base class step through this range from Start
            // to End in StepDurationMS slices.
            ExternalStart = iodata.Start;
            ExternalEnd = iodata.End;

            InitAnalogProcessors();
            InitPortProcessors();
            InitArinc429Processors();
            InitPitotStaticProcessors();
        }

        private ObdeNoData mObdeNoData;
        private List<ION100Log> mEarlySet;

        /// <summary>
        /// The 3000 passed here and the 6000 below are the window arguments of their calculators.
        /// These objects keep their history across windows, so readings from one window still
        /// affect the first readings of the next.
        /// </summary>
        private VerticalSpeedCalculator mGPSVS = new VerticalSpeedCalculator(3000);
        private VerticalSpeedCalculator mStaticVS = new VerticalSpeedCalculator(3000);
        private const int G_AVERAGE_WINDOW = 6000;
        private MovingAverageFilter mGFilter = new MovingAverageFilter(G_AVERAGE_WINDOW);

        private Dictionary<string, Arinc429Translator> mArinc429Translators = new Dictionary<string, Arinc429Translator>();
        private Dictionary<IONODEMESSAGES, PortDataProcessor> mPortProcessors = new Dictionary<IONODEMESSAGES, PortDataProcessor>();

        /// <summary>
        /// Called from the base class
        /// </summary>
        /// <param name="timeLower"></param>
        /// <param name="timeUpper"></param>
        protected override void ProcessFlightData(long timeLower, long timeUpper)
        {
            mEarlySet = new List<ION100Log>();

            // Every log inside the window is dispatched to its handler as the list is built. The
            // returned list is then reused for frame building and for ARINC 429 extraction.
            List<ION100Log> logs = HandleLogs(timeLower, timeUpper);
            FlightData.Logs = logs;

            // NoSync chooses the frame builder, which scans the logs for the four configured
            // subframe sync words. Otherwise the mangler supplies frames, and superframe numbering
            // is applied afterwards.
            if (Template.Arinc717Settings.NoSync)
            {
                Arinc717Frames = new Arinc717FrameBuilder(Template.Arinc717Settings.InputSubFrameSize,
                                                          Arinc717Frame.ARINC717ByteOrder.LOGICAL_ORDER,
                                                          (ushort)Template.Arinc717Settings.Subframe1SyncWord,
                                                          (ushort)Template.Arinc717Settings.Subframe2SyncWord,
                                                          (ushort)Template.Arinc717Settings.Subframe3SyncWord,
                                                          (ushort)Template.Arinc717Settings.Subframe4SyncWord).ScanForFrames(logs);
            }
            else
            {
                Arinc717Frames = new Arinc717Mangler().GetFrames(logs);

                // Go through the frames scanning for superframe markers
                int superframeStatus = -1;
                // Both values stay at -1 until the first subframe that carries the counter, so any
                // frames before it are tagged (-1, -1).
                int frameCount = -1;

                if (Template.Arinc717Settings.FrameCountDescription != null
                    && Template.Arinc717Settings.FrameCountDescription.WordIndex.HasValue)
                {
                    Arinc717FrameCountDescription description = Template.Arinc717Settings.FrameCountDescription;
                    foreach (Arinc717Frame frame in Arinc717Frames)
                    {
                        // A frame too short to contain the counter word is skipped entirely and
                        // gets no SetSuperframe call, not even the previous values.
                        if (frame.WordsPerSubframe < description.WordIndex
                            && description.WordIndex.HasValue)
                        {
                            Logger.Warn(string.Format("ARINC 717 frame word count ({0}) does not contain the frame counter index ({1})", frame.WordsPerSubframe, description.WordIndex));
                            continue;
                        }
                        if ((frame.SubframeNumber == 1 && description.SubFrame1) ||
                            (frame.SubframeNumber == 2 && description.SubFrame2) ||
                            (frame.SubframeNumber == 3 && description.SubFrame3) ||
                            (frame.SubframeNumber == 4 && description.SubFrame4)
                        )
                        {
                            // With the default mask, a raw word 0x0123 gives a status of 0x123 and
                            // a frameCount of (0x3 + 1) = 4. The low nibble is therefore a
                            // zero-based frame counter.
                            int word = frame.GetWord(description.WordIndex.Value);
                            superframeStatus = word;
                            superframeStatus &= description.Mask ?? 0x0FFF;
                            frameCount = (superframeStatus & 0x000F) + 1;
                        }

                        // Frames whose subframe is not flagged in the description reuse the most
                        // recent counter values, so every subframe after the counter subframe is
                        // tagged with the same superframe.
                        frame.SetSuperframe(superframeStatus, frameCount);
                    }
                }
            }

            // The flag is true for firmware major 2 and above, or major 1 with build 36 or later.
            // For example, 1.35 gives false, while 1.36 and 2.0 give true. Each channel's FlipBits
            // setting is passed with it.
            ProcessArinc429(
                new Arinc429Mangler(
                    mObdeNoData.FWMajor >= 2 || (mObdeNoData.FWBuild >= 36 && mObdeNoData.FWMajor == 1)
                )
                .GetWords(logs, Template.Arinc429ChannelA.FlipBits, Template.Arinc429ChannelB.FlipBits),
                Template);

            // This must run after HandleLogs, because port processors only buffer entries during
            // dispatch and their values reach FlightData only here.
            FinalizePortProcessing();
        }

        /// <summary>
        /// Go through the logs and split them out into the descrete groups used to process them.
        /// </summary>
        /// <param name="timeLower"></param>
        /// <param name="timeUpper"></param>
        /// <returns></returns>
        private List<ION100Log> HandleLogs(long timeLower, long timeUpper)
        {
            List<ION100Log> retval = new List<ION100Log>();
            mEarlySet = new List<ION100Log>();
            for (int i = 0; i < mObdeNoData.Logs.Count; i++)
            {
                ION100Log log = mObdeNoData.Logs[i];
                // Both bounds are strict, so a log stamped exactly at timeLower or timeUpper is
                // left out of this window.
                if (log.time_tMs > timeLower
                    && log.time_tMs < timeUpper)
                {
                    retval.Add(log);
                    HandleLog(log);
                }
                if (log.time_tMs < timeLower)
                {
                    mEarlySet.Add(log);
                }
                // Stopping at the first log past timeUpper relies on Logs being ordered by time.
                // Each call still scans from index 0, so later windows walk over all earlier logs
                // again.
                if (log.time_tMs > timeUpper)
                    break;
            }
            return retval;
        }

        private void HandleLog(ION100Log log)
        {
            long timestamp = log.time_tMs;

            // A second gate, decided by FlightData, applied after the window filter in HandleLogs.
            if (!FlightData.TimestampInBounds(timestamp))
                return;

            // The checks are independent ifs rather than else-ifs, so a log that matches more than
            // one type is handled by each matching handler.
            if (log is IONGpsLog)
                ProcessGps(log as IONGpsLog, timestamp);

            if (log is StaticPressure)
                ProcessStatic(log as StaticPressure, timestamp);

            if (log is PitotPressure)
                ProcessPitot(log as PitotPressure, timestamp);

            if (log is Attitude)
                ProcessAttitude(log as Attitude, timestamp);

            if (log is Magnetometer)
                ProcessMagnetometer(log as Magnetometer, timestamp);

            if (log is AnalogUpdate)
                ProcessAnalogInputs(log as AnalogUpdate, timestamp);

            if (log is DigitalUpdate)
                ProcessDiscreteInputs(log as DigitalUpdate, timestamp);

            if (log is SystemStatus)
                ProcessSystemStatus(log as SystemStatus, timestamp);

            if (log is PortDataEntry)
                ProcessPortData(log as PortDataEntry, timestamp);
        }

        private void ProcessGps(IONGpsLog log, long timestamp)
        {
            // GPS related values
             AddValue("gps", "GPS_CALVAREX", timestamp, log.calbefen);
             AddValue("gps", "GPS_LON", timestamp, log.longitude);

             // Whole metres plus tenths from altitudeSubMetre, converted to feet. For example,
             // altitude 100 and sub-metre 5 give 100.5 m × 3.28084 ≈ 329.7 ft.
             AddValue("gps", "GPS_ALT", timestamp, (log.altitude + 0.1 * log.altitudeSubMetre) * ELEVATION_MULTIPLIER);
             AddValue("gps", "GPS_TRK", timestamp, log.head);
             AddValue("gps", "GPS_SPD", timestamp, log.speed);
             AddValue("gps", "GPS_HDOP", timestamp, log.hdop);
            // A negative VDOP is stored as null rather than as a number.
            AddValue("gps", "GPS_VDOP",  timestamp, (log.vdop >= 0 ? log.vdop : (float?)null));

            // Only the whole-metre altitude is fed to the vertical speed calculator, without the
            // sub-metre part.
            mGPSVS.Accumulate(timestamp, log.altitude, VerticalSpeedCalculator.AltitudeUnits.METRES);
            AddValue("gps", "GPS_VERTICAL_SPEED", timestamp, mGPSVS.VerticalSpeedFPM);

            if (log.elevationM != -9999)      // -9999 AMSL means no elevation data
            {
                // For example, an altitude of 500 m over terrain at 200 m gives (500 − 200) ×
                // 3.28084 ≈ 984.3 ft AGL.
                AddValue("gps", "GPS_ALTITUDE_AGL", timestamp, (log.altitude - log.elevationM) * ELEVATION_MULTIPLIER);
                AddValue("gps", "TERRAIN_ELEVATION", timestamp, log.elevationM * ELEVATION_MULTIPLIER);
            }
            else
            {
                // Nulls are still written for both keys, so these series keep a timestamp for
                // every GPS fix.
                AddValue("gps", "GPS_ALTITUDE_AGL", timestamp, null);
                AddValue("gps", "TERRAIN_ELEVATION", timestamp, null);
            }
        }


        /// <summary>
        /// Each key must exist in the template as an AnalogTranslation. A missing key throws, and
        /// only enabled ones get a processor.
        /// </summary>
        private void InitPitotStaticProcessors()
        {
            string[] keys = { "PITOT_FILTERED", "PITOT_MOMENTARY", "PITOT_AIRSPEED",
                              "STATIC_FILTERED", "STATIC_MOMENTARY", "STATIC_ALTITUDE", "STATIC_VERTICAL_SPEED" };

            foreach (string key in keys)
            {
                AnalogTranslation translation = Template.Translations[key] as AnalogTranslation;
                if (translation.Enabled)
                    ParameterProcessors.Add(key, new AnalogParameterProcessor(translation));
            }
        }

        private void ProcessStatic(StaticPressure pressure, long timestamp)
        {
            const double PSI_PER_MILLI_PSI = 0.001;
            // Readings arrive in thousandths of a psi, so for example 14696 mPsi becomes 14.696
            // psi.
            AddValue("static", "STATIC_FILTERED", timestamp, pressure.filtered_mPsi * PSI_PER_MILLI_PSI);
            AddValue("static", "STATIC_MOMENTARY", timestamp, pressure.instantaneous_mPsi * PSI_PER_MILLI_PSI);

            // Convery static switch measurement to feet of altitude
            double altitude = AviationCalculations.StaticPressureToFeet(pressure.filtered_mPsi * PSI_PER_MILLI_PSI);
            // Altitude and the vertical speed below are both derived from the filtered pressure,
            // not the instantaneous one.
            AddValue("static", "STATIC_ALTITUDE", timestamp, altitude);

            mStaticVS.Accumulate(timestamp, altitude, VerticalSpeedCalculator.AltitudeUnits.FEET);

            AddValue("static", "STATIC_VERTICAL_SPEED", timestamp, mStaticVS.VerticalSpeedFPM);
        }

        private void ProcessPitot(PitotPressure pressure, long timestamp)
        {
            const double PSI_PER_MILLI_PSI = 0.001;
            AddValue("pitot", "PITOT_FILTERED", timestamp, pressure.filtered_mPsi * PSI_PER_MILLI_PSI);
            AddValue("pitot", "PITOT_MOMENTARY", timestamp, pressure.instantaneous_mPsi * PSI_PER_MILLI_PSI);

            // Convert pitot switch measurement to airspeed
            AddValue("pitot", "PITOT_AIRSPEED", timestamp, AviationCalculations.PitotPressureToKnots(pressure.filtered_mPsi * PSI_PER_MILLI_PSI));
        }

        private void ProcessAttitude(Attitude attitude, long timestamp)
        {
            if (attitude.IsDropout())
                return;

            TranslationBase accel = null;
            Template.Translations.TryGetValue("IMU_ACCEL_X", out accel);
            // Accelerometer output is controlled only by the IMU_ACCEL_X translation. Its Units
            // value also chooses between g and the unconverted values.
            bool processAccel = accel != null && accel.Enabled;

            bool isGForce = accel != null && accel is AnalogTranslation && ((AnalogTranslation)accel).Units == "g";

            // ADXL355 logs carry no attitude, so pitch, roll and heading come only from the other
            // attitude logs. The same yaw is written as both true and magnetic heading.
            if (attitude.logType != IONODEMESSAGES.ADXL355)
            {
                AddValue("ahrs", "IMU_PITCH", timestamp, attitude.pitch);
                AddValue("ahrs", "IMU_ROLL", timestamp, attitude.roll);
                AddValue("ahrs", "IMU_HEAD_T", timestamp, attitude.yaw);
                AddValue("ahrs", "IMU_HDG_M", timestamp, attitude.yaw);
            }

            // Do not include Accelerometer data in flight data object if template does not
            // include processing of this data.
            if (processAccel)
            {
                // Exactly one accelerometer source is used. When an ADXL355 is present,
                // accelerations from the other attitude logs are dropped, and when none is
                // present, ADXL355 logs are ignored.
                if (!mObdeNoData.ADXL355Present && attitude.logType != IONODEMESSAGES.ADXL355)
                {
                    // Division by -9.80665 converts to g with a sign flip, so a reading of
                    // -9.80665 becomes 1.0 g.
                    AddValue("ahrs", "IMU_ACCEL_X", timestamp, isGForce ? attitude.accel_x / -9.80665 : attitude.accel_x);
                    AddValue("ahrs", "IMU_ACCEL_Y", timestamp, isGForce ? attitude.accel_y / -9.80665 : attitude.accel_y);
                    AddValue("ahrs", "IMU_ACCEL_Z", timestamp, isGForce ? attitude.accel_z / -9.80665 : attitude.accel_z);

                    // IMU_G is always fed in g whatever the Units setting, and the stored value is
                    // the filter's running average, not the raw sample.
                    mGFilter.Accumulate(timestamp, attitude.accel_z / -9.80665);
                    AddValue("ahrs", "IMU_G", timestamp, mGFilter.AveragedValue);
                }
                else if (mObdeNoData.ADXL355Present && attitude.logType == IONODEMESSAGES.ADXL355)
                {
                    // These readings are already in g, so they pass through unchanged for g units
                    // and are multiplied by 9.80665 otherwise.
                    AddValue("adxl355", "IMU_ACCEL_X", timestamp, isGForce ? attitude.accel_x : attitude.accel_x * 9.80665);
                    AddValue("adxl355", "IMU_ACCEL_Y", timestamp, isGForce ? attitude.accel_y : attitude.accel_y * 9.80665);
                    AddValue("adxl355", "IMU_ACCEL_Z", timestamp, isGForce ? attitude.accel_z : attitude.accel_z * 9.80665);

                    mGFilter.Accumulate(timestamp, attitude.accel_z);
                    AddValue("adxl355", "IMU_G", timestamp, mGFilter.AveragedValue);
                }
            }
        }

        private void ProcessMagnetometer(Magnetometer magnetometer, long timestamp)
        {
            if (magnetometer.IsDropout())
                return;

            #region Validating Template
            TranslationBase translation = null;
            Template.Translations.TryGetValue("IMU_MAG_X", out translation);
            bool processMagnetometer = translation != null && translation.Enabled;

            // The translation variable is reused here. All three rate channels depend only on
            // whether IMU_PITCH_RATE is enabled.
            Template.Translations.TryGetValue("IMU_PITCH_RATE", out translation);
            if (translation != null && translation.Enabled)
            {
                AddValue("magnetometer", "IMU_PITCH_RATE", timestamp, Magnetometer.degrees(magnetometer.gyroscope_x));   // Convert to degrees/second
                AddValue("magnetometer", "IMU_ROLL_RATE", timestamp, Magnetometer.degrees(magnetometer.gyroscope_y));   // Convert to degrees/second
                AddValue("magnetometer", "IMU_YAW_RATE", timestamp, Magnetometer.degrees(magnetometer.gyroscope_z));   // Convert to degrees/second
            }
            #endregion

            if (processMagnetometer)
            {
                AddValue("magnetometer", "IMU_MAG_X", timestamp, magnetometer.magnetometer_x);
                AddValue("magnetometer", "IMU_MAG_Y", timestamp, magnetometer.magnetometer_y);
                AddValue("magnetometer", "IMU_MAG_Z", timestamp, magnetometer.magnetometer_z);

                // Euclidean norm of the three axes. For example, components (3, 4, 0) give a
                // magnitude of 5.
                double magMagnitude = Math.Sqrt(magnetometer.magnetometer_x * magnetometer.magnetometer_x +
                                                magnetometer.magnetometer_y * magnetometer.magnetometer_y +
                                                magnetometer.magnetometer_z * magnetometer.magnetometer_z);
                AddValue("magnetometer", "IMU_MAG_MAGNITUDE", timestamp, magMagnitude);
            }
        }


        private void InitAnalogProcessors()
        {
            // ANALOG1 through ANALOG8 must all exist as AnalogTranslations in the template,
            // because a missing key throws here.
            for (int i = 1; i <= 8; i++)
            {
                string parameterId = "ANALOG" + i;
                AnalogTranslation translation = Template.Translations[parameterId] as AnalogTranslation;
                if (translation.Enabled)
                    ParameterProcessors.Add(parameterId, new AnalogParameterProcessor(translation));
            }
        }

        private void ProcessAnalogInputs(AnalogUpdate analogUpdate, long timestamp)
        {
            // Go through OBDENO analog inputs and map them to the appropriate name.
            for (int i = 1; i <= 8; i++)
            {
                // Channels are indexed 1 to 8 in analogs, so the array needs at least nine
                // elements, and index 0 is never read.
                if ((Template.Translations["ANALOG" + i] as AnalogTranslation).Enabled)
                    AddValue("analog_inputs", "ANALOG" + i, timestamp, analogUpdate.analogs[i]);
            }
        }

        private void ProcessDiscreteInputs(DigitalUpdate digitalUpdate, long timestamp)
        {
            // Unlike the analog channels, missing DIGITAL keys are skipped rather than treated as
            // an error.
            for (int k = 1; k <= 13; k++)
            {
                if (Template.Translations.ContainsKey("DIGITAL" + k))
                {
                    DigitalTranslation dt = Template.Translations["DIGITAL" + k] as DigitalTranslation;
                    if (dt.Enabled)
                    {
                        // Bit k−1 of inputs carries input k. For example, inputs 0b101 gives
                        // DIGITAL1 = 1, DIGITAL2 = 0 and DIGITAL3 = 1, before any Invert is
                        // applied.
                        bool val = (digitalUpdate.inputs & (1 << (k - 1))) > 0;
                        if (dt.Invert)
                            val = !val;
                        AddValue("discrete_inputs", "DIGITAL" + k, timestamp, val ? 1 : 0);
                    }
                }
            }
        }

        private void ProcessSystemStatus(SystemStatus systemStatus, long timestamp)
        {
            double batteryVoltage = systemStatus.batteryMilliVoltage * 0.001;        // Battery voltage (convert milliVolt to Volt)
            AddValue("sys", "OBDENO_BATTERY_VOLTAGE", timestamp, batteryVoltage);

            // Only bit 0x02 of powerState is tested, so a powerState of 3 gives 1 and a powerState
            // of 1 gives 0.
            AddValue("sys", "OBDENO_LINE_POWER", timestamp, (systemStatus.powerState & 0x02) == 0x02 ? 1 : 0);

            AddValue("sys", "OBDENO_WIFI_LINK_QUALITY", timestamp, systemStatus.wiFiLinkQuality);
            AddValue("sys", "OBDENO_WIFI_SIGNAL_LEVEL", timestamp, systemStatus.wiFiSignalLevel);
            AddValue("sys", "OBDENO_WIFI_TRANSFER_RATE", timestamp, systemStatus.wiFiTransferRate);

            sbyte temperature = 0;
            // The cast reinterprets the low byte as signed, so in the default unchecked context a
            // raw value of 246 is stored as −10.
            temperature = (sbyte)systemStatus.temperature;
            AddValue("sys", "OBDENO_TEMP", timestamp, temperature);
        }

        private void InitArinc429Processors()
        {
            mArinc429Translators = new Dictionary<string, Arinc429Translator>();
            foreach (string key in Template.Translations.Keys)
            {
                if (Template.Translations[key] is Arinc429Translation)
                {
                    // Create the work functors
                    Arinc429Translation translation = Template.Translations[key] as Arinc429Translation;
                    // A key already registered by the base class's ARINC 717 setup or by the
                    // analog setup would make this Add throw.
                    ParameterProcessors.Add(key, new AnalogParameterProcessor(translation));
                    mArinc429Translators.Add(key, new Arinc429Translator(translation, true));
                }
            }
        }

        private void ProcessArinc429(List<Arinc429Word> words, TranslationTemplate template)
        {
            // Align the burst on frame boundaries specified in the template before processing.
            Arinc429BurstAligner aligner = new Arinc429BurstAligner(template);
            // Alignment runs on the whole word list before any translator reads it.
            aligner.Align(words);

            foreach (string key in mArinc429Translators.Keys)
            {
                Arinc429Translator extractor = mArinc429Translators[key];
                foreach (Arinc429Word word in words)
                {
                    // A word whose status is not OK is skipped unless the translator is set to
                    // ignore status.
                    if (!extractor.IgnoreStatus && !word.StatusOK) continue;

                    if (extractor.HasValue(word))
                    {
                        // Each ARINC 429 parameter is written to a data group named after the
                        // parameter itself.
                        AddValue(key, key, word.Timestamp, extractor.ExtractValue(word));
                    }
                }
            }
        }

        void InitPortProcessors()
        {
            mPortProcessors = new Dictionary<IONODEMESSAGES, PortDataProcessor>();
            foreach (KeyValuePair<string, PortDefinition> item in Template.Ports)
            {
                // A port name other than the three listed falls back to PORT_A_INPUT. A second
                // port mapped to the same log type would then make the Add below throw.
                IONODEMESSAGES logType = IONODEMESSAGES.PORT_A_INPUT;
                switch (item.Key)
                {
                    case "Port A":
                        logType = IONODEMESSAGES.PORT_A_INPUT;
                        break;
                    case "Port B":
                        logType = IONODEMESSAGES.PORT_B_INPUT;
                        break;
                    case "Port C":
                        logType = IONODEMESSAGES.PORT_C_INPUT;
                        break;
                }
                PortDataProcessor port = PortProcessorFactory.CreatePortProcessor(item.Value);
                // The factory may return null. That port is then left unregistered, and its
                // entries are dropped in ProcessPortData.
                if (port != null)
                {
                    mPortProcessors.Add(logType, port);
                }
            }
        }

        void ProcessPortData(PortDataEntry entry, long timestamp)
        {
            // Entries from a port that has no registered processor are ignored.
            if (mPortProcessors.ContainsKey(entry.logType))
            {
                mPortProcessors[entry.logType].HandleLog(entry);
            }
        }

        void FinalizePortProcessing()
        {
            foreach (IONODEMESSAGES logType in mPortProcessors.Keys)
            {
                Dictionary<string, Dictionary<long, double>> data = mPortProcessors[logType].GetValues();
                foreach (string tgName in data.Keys)
                {
                    Dictionary<long, double> values = data[tgName];
                    foreach (long timestamp in values.Keys)
                    {
                        double value = values[timestamp];
                        // The data group name is built from the enum name, for example
                        // "port-PORT_B_INPUT", with one value added per buffered timestamp.
                        AddValue("port-" + logType.ToString(), tgName, timestamp, value);
                    }
                }
            }
        }
    }
}
