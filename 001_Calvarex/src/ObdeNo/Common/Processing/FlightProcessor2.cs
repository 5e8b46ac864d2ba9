using Calvarex.ObdeNo.Common.Filtering;
using Calvarex.ObdeNo.Common.Processing.Parameters;
using Calvarex.ObdeNo.Common.Translations;
using Calvarex.ObdeNo.Common.Translations.Ports;
using Calvarex.ObdeNo.Common.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using vc = Calvarex.ObdeNo.Common.Config;

namespace Calvarex.ObdeNo.Common.Processing
{
    public abstract class FlightProcessor2
    {
        protected const double ELEVATION_MULTIPLIER = 3.28084;
        private vc.ION100 mVehicleInfo;

        private const long TIME_PADDING = 64000L;

        protected FlightProcessor2(TranslationTemplate template)
        {
            // Template must be set before the Init calls, because both read Template.Translations.
            Template = template;
            InitArinc717Processors();
            // mVehicleInfo is never assigned in this class, so scripted calculators receive its
            // default value.
            InitScriptedParameters();
        }

        protected List<Arinc717Frame> Arinc717Frames;
        protected readonly TranslationTemplate Template;
        protected FlightData2 FlightData;
        protected long mTimePointer;

        /// <summary>
        /// Nothing shown calls BuildMetaDataLists, so these lists stay empty unless a derived class
        /// fills them.
        /// </summary>
        private List<string> mInternalKeys = new List<string>();

        private List<string> mGpsKeys = new List<string>();
        private List<string> mAhrsKeys = new List<string>();
        private List<string> mObdeNoKeys = new List<string>();
        private List<string> mPitotStaticKeys = new List<string>();
        private List<string> mAnalogKeys = new List<string>();
        private List<string> mDiscreteKeys = new List<string>();

        private void BuildMetaDataLists()
        {
            mGpsKeys.Add("GPS_ALT");
            mGpsKeys.Add("GPS_ALTITUDE_AGL");
            mGpsKeys.Add("GPS_HDOP");
            mGpsKeys.Add("GPS_CALVAREX");
            mGpsKeys.Add("GPS_LON");
            mGpsKeys.Add("GPS_SPD");
            mGpsKeys.Add("GPS_TRK");
            mGpsKeys.Add("GPS_VDOP");
            mGpsKeys.Add("GPS_VERTICAL_SPEED");
            mGpsKeys.Add("TERRAIN_ELEVATION");

            mAhrsKeys.Add("IMU_ACCEL_X");
            mAhrsKeys.Add("IMU_ACCEL_Y");
            mAhrsKeys.Add("IMU_ACCEL_Z");
            mAhrsKeys.Add("IMU_G");
            mAhrsKeys.Add("IMU_HDG_M");
            mAhrsKeys.Add("IMU_MAG_MAGNITUDE");
            mAhrsKeys.Add("IMU_MAG_X");
            mAhrsKeys.Add("IMU_MAG_Y");
            mAhrsKeys.Add("IMU_MAG_Z");
            mAhrsKeys.Add("IMU_PITCH");
            mAhrsKeys.Add("IMU_PITCH_RATE");
            mAhrsKeys.Add("IMU_ROLL");
            mAhrsKeys.Add("IMU_ROLL_RATE");
            mAhrsKeys.Add("IMU_HEAD_T");
            mAhrsKeys.Add("IMU_YAW_RATE");

            mObdeNoKeys.Add("OBDENO_ANALOG_RATE");
            mObdeNoKeys.Add("OBDENO_BATTERY_VOLTAGE");
            mObdeNoKeys.Add("OBDENO_IMU_RATE");
            mObdeNoKeys.Add("OBDENO_LINE_POWER");
            mObdeNoKeys.Add("OBDENO_TEMP");
            mObdeNoKeys.Add("OBDENO_WIFI_LINK_QUALITY");
            mObdeNoKeys.Add("OBDENO_WIFI_SIGNAL_LEVEL");
            mObdeNoKeys.Add("OBDENO_WIFI_TRANSFER_RATE");

            mPitotStaticKeys.Add("PITOT_AIRSPEED");
            mPitotStaticKeys.Add("PITOT_FILTERED");
            mPitotStaticKeys.Add("PITOT_MOMENTARY");
            mPitotStaticKeys.Add("PITOT_TEMP");
            mPitotStaticKeys.Add("STATIC_ALTITUDE");
            mPitotStaticKeys.Add("STATIC_FILTERED");
            mPitotStaticKeys.Add("STATIC_MOMENTARY");
            mPitotStaticKeys.Add("STATIC_TEMP");
            mPitotStaticKeys.Add("STATIC_VERTICAL_SPEED");

            mInternalKeys.AddRange(mGpsKeys);
            mInternalKeys.AddRange(mAhrsKeys);
            mInternalKeys.AddRange(mObdeNoKeys);
            mInternalKeys.AddRange(mPitotStaticKeys);
            // The analog and discrete lists are never added to here, so they contribute nothing to
            // the internal key set.
            mInternalKeys.AddRange(mAnalogKeys);
            mInternalKeys.AddRange(mDiscreteKeys);
        }

        protected readonly Dictionary<string, AnalogParameterProcessor> mParameterProcessors = new Dictionary<string, AnalogParameterProcessor>();

        protected Dictionary<string, AnalogParameterProcessor> ParameterProcessors
        {
            get { return mParameterProcessors; }
        }

        protected abstract void ProcessFlightData(long timeLower, long timeUpper);

        private Dictionary<string, Arinc717Translator> mArinc717Translators = new Dictionary<string, Arinc717Translator>();

        private readonly List<PythonParameterCalculator> mScriptedParameters = new List<PythonParameterCalculator>();

        private int mCalculateRateHz = 32;

        public int CalculateRateHz
        {
            get { return mCalculateRateHz; }
            set { mCalculateRateHz = value; }
        }

        protected int mStepDurationMS = 60000;

        /// <summary>
        /// Duration in milliseconds of the FlightData objects created.
        /// Default value is 1 minute.
        /// </summary>
        public int StepDurationMS
        {
            get { return mStepDurationMS; }
            set { mStepDurationMS = value; }
        }

        /// <summary>
        /// Specifies the starting time for this flight processor.
        /// </summary>
        public long ExternalStart { get; set; }

        /// <summary>
        /// Specifies the ending time for this flight processor.
        /// </summary>
        public long ExternalEnd { get; set; }

        /// <summary>
        /// Provides a test for whether more data exists.
        /// Note that errors in data extraction / processing may result in FlightData objects
        /// that contain no data.  In this case, a client may need to invoke this property
        /// to determine if there is more to process.
        /// </summary>
        public bool DataRemains
        {
            get { return mTimePointer < ExternalEnd; }
        }

        /// <summary>
        /// Constructs the next FlightData object.
        /// Synchronous (long running).
        /// </summary>
        /// <returns></returns>
        public virtual FlightData2 NextFlightData()
        {
            // Zero doubles as "not started", so an ExternalStart of zero is re-read on every call
            // until the pointer moves.
            if (mTimePointer == 0) mTimePointer = ExternalStart;
            FlightData2 flightData = null;
            // Blocks with no data groups are skipped, so one call can advance the pointer by
            // several steps. If the range is exhausted, the last empty block (or null when nothing
            // remained) is returned.
            while ((flightData == null || flightData.DataGroups.Count == 0) && DataRemains)
            {
                flightData = CreateFlightData2(mTimePointer, StepDurationMS);
                mTimePointer = mTimePointer + StepDurationMS;
            }

            return flightData;
        }

        /// <summary>
        /// Creates a self-contained FlightData object for the time range running from
        /// startTime to startTime + duration.
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="duration"></param>
        /// <returns></returns>
        public FlightData2 CreateFlightData2(long startTime, long duration)
        {
            // A start exactly at ExternalEnd is allowed and yields a zero-length block; only a
            // start past the end throws. The trimmed duration is cast to int, so a gap wider than
            // int range between start and end would wrap.
            if (startTime > ExternalEnd) throw new ArgumentException("Invariant violation: startTime is greater than the ExternalEnd.");
            // Trim the last step to end precisely at the ExternalEnd
            if (startTime + duration > ExternalEnd)
                duration = (int)(ExternalEnd - startTime);

            FlightData = new FlightData2();

            // Adjust the start and end out to a greater range to allow
            // smooth transitions across block boundaries.
            FlightData.BaseTime = startTime;
            // TIME_PADDING widens the extraction window by 64000 ms on each side, so a 60000 ms
            // step reads raw data from startTime-64000 to startTime+124000. Filters and derived
            // values then see neighbouring samples, while ExternalStartTime/ExternalEndTime keep
            // the unpadded range.
            FlightData.StartTime = startTime - TIME_PADDING;
            FlightData.EndTime = startTime + duration + TIME_PADDING;

            // Record the actual/external start, end time of the flight data object
            FlightData.ExternalStartTime = startTime;
            FlightData.ExternalEndTime = startTime + duration;

            // Order matters here:
            //   0) extract Arinc717 words
            //   1) process raw data
            //   2) translate raw data
            //   3) filter out data points that are "out of range" or spurious
            //   4) do any further calculations, etc.
            ProcessFlightData(FlightData.StartTime, FlightData.EndTime);
            // ARINC 717 frames are built inside ProcessFlightData, so this call must come after
            // it; swapping them would extract from the previous block's frames or from null.
            ProcessArinc717(Arinc717Frames);

            FlightData.SetArinc717Frames(Arinc717Frames);

            // Parameter processors run before filters and calculations, so filters act on
            // processed values rather than raw counts.
            foreach (string key in ParameterProcessors.Keys)
            {
                FlightData.MapValues(key, x => ParameterProcessors[key].Process(x));
            }

            // Apply Template's channel-specific filters
            foreach (string tgName in Template.Translations.Keys)
            {
                foreach (ParameterFilterDefinition def in Template.Translations[tgName].Filters)
                {
                    def.ApplyFilter(FlightData, tgName);
                }
            }

            // Apply broad filters on a per-DataGroup basis
            foreach (FilterDefinition filterDef in Template.Filters)
            {
                FilterFactory.CreateFilter(filterDef).FilterData(FlightData);
            }

            // Invoke the ParameterCalculator which is the means by which post-filtered values
            // like derivatives and integrals are computed.
            ParameterCalculator calculator = new ParameterCalculator(Template);
            // Calculated parameters run after all filtering, so derivatives and integrals are
            // taken over values that have already been filtered.
            calculator.Calculate(FlightData, mCalculateRateHz);

            // Scripted parameters run last and can therefore read both filtered and calculated
            // values.
            foreach (PythonParameterCalculator pyparam in mScriptedParameters)
            {
                pyparam.CalculateValues(FlightData);
            }

            return FlightData;
        }

        /// <summary>
        /// Provides a shim between the derived classes and the FlightData object.
        /// </summary>
        /// <param name="tgName"></param>
        /// <param name="key"></param>
        /// <param name="timestamp"></param>
        /// <param name="value"></param>
        protected void AddValue(string tgName, string key, long timestamp, double? value)
        {
            FlightData.AddValue(tgName, key, timestamp, value);
        }

        /// <summary>
        /// Looks in the template for Arinc717 parameter translations and creates
        /// a group of Arinc717Translator / Arinc717Processor objects
        /// </summary>
        private void InitArinc717Processors()
        {
            mArinc717Translators = new Dictionary<string, Arinc717Translator>();
            foreach (string key in Template.Translations.Keys)
            {
                if (Template.Translations[key] is Arinc717Translation)
                {
                    // Create the work functors
                    Arinc717Translation translation = Template.Translations[key] as Arinc717Translation;
                    // A key that is already present in ParameterProcessors makes Add throw, so
                    // each translation key must be unique across the Init methods of this class
                    // and its derived classes.
                    ParameterProcessors.Add(key, new AnalogParameterProcessor(translation));
                    Arinc717Translator extractor = new Arinc717Translator(translation, true, key);
                    mArinc717Translators.Add(key, extractor);
                }
            }
        }

        private void ProcessArinc717(List<Arinc717Frame> frames)
        {
            string key = null;

            if (Template.KeyParameters.ContainsKey("ARINC717FrameCount"))
            {
                key = Template.KeyParameters["ARINC717FrameCount"];
            }

            foreach (string parameterName in mArinc717Translators.Keys)
            {
                // The translation named by the ARINC717FrameCount key parameter describes framing
                // rather than a data value, so no samples are extracted for it.
                if (parameterName == key) continue;     // Skip Arinc717 Framing Description - handled elsewhere
                Arinc717Translator extractor = mArinc717Translators[parameterName];
                foreach (Arinc717Frame frame in frames)
                {
                    ExtractAndAddSamples(extractor, parameterName, frame);
                }
            }
        }

        private List<Tuple<long, double>> ExtractAndAddSamples(Arinc717Translator translator, string key, Arinc717Frame frame)
        {
            List<Tuple<long, double>> values = translator.ExtractValues(frame);
            foreach (Tuple<long, double> item in values)
            {
                // Data groups are named after the sample pattern, so parameters that share a
                // pattern land in the same group.
                AddValue("AR717-" + translator.SamplePattern, key, item.Item1, item.Item2);
            }

            return values;
        }

        private void InitScriptedParameters()
        {
            foreach (KeyValuePair<string, TranslationBase> item in Template.Translations)
            {
                if (item.Value.ScriptedParameterOptions == null) continue;

                mScriptedParameters.Add(new PythonParameterCalculator(item.Key, item.Value, mVehicleInfo));
            }
        }
    }
}
