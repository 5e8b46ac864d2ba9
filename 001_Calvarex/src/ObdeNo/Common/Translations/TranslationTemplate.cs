/*
 * Holds a complete translation configuration that is stored as JSON, and keeps older saved
 * configurations loadable. Create builds a new one with a fresh GUID and the built-in defaults.
 * Deserialize reads JSON with the custom converters, moves legacy scale fields, builds ARINC 717
 * samples and adds translations for each port's parameters. It then re-applies AddMissingDefaults,
 * runs the version-gated upgrades and finally stamps Version 2. AddMissingDefaults is the shared
 * step: it adds built-in translations by fixed key and forces some of their properties on every
 * call. Clone round-trips through JSON to give a separate copy.
 */
using Calvarex.ObdeNo.Common.Translations.Export;
using Calvarex.ObdeNo.Common.Translations.Filters;
using Calvarex.ObdeNo.Common.Translations.Ports;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Calvarex.ObdeNo.Common.Translations
{
    public class TranslationTemplate
    {
        /// <summary>
        /// Read from JSON and tested by the version-gated upgrades in Deserialize before being
        /// overwritten with 2. A document without a version key reads as 0 and so gets every
        /// upgrade.
        /// </summary>
        [JsonProperty("version")]
        public int Version;

        /// <summary>
        /// The name of the translation.
        /// </summary>
        [JsonProperty("name")]
        public string Name;

        /// <summary>
        /// A unique GUIDs to identify the translation.
        /// </summary>
        [JsonProperty("template_guid")]
        public string Guid;

        /// <summary>
        /// Legacy per-channel flags, still read from JSON so that UpdateArinc429GlobalOptions can
        /// copy them into the channel options for templates below Version 2.
        /// </summary>
        [JsonProperty("arinc429_cha_flip_bits")]
        [System.Obsolete]
        public bool Arinc429ChannelAFlipBits;

        [JsonProperty("arinc429_chb_flip_bits")]
        [System.Obsolete]
        public bool Arinc429ChannelBFlipBits;

        [JsonProperty("csv_export_options")]
        public CSVExportOptions CSVExportOptions = new CSVExportOptions();

        [JsonProperty("arinc429_cha")]
        public Arinc429ChannelOptions Arinc429ChannelA = new Arinc429ChannelOptions();

        [JsonProperty("arinc429_chb")]
        public Arinc429ChannelOptions Arinc429ChannelB = new Arinc429ChannelOptions();

        [JsonProperty("max_stitching_interval_secs")]
        public int MaxStitchingIntervalSecs = 60;

        [JsonProperty("calculated_parameters")]
        public CalculatedParameters CalculatedParameters = new CalculatedParameters();

        [JsonProperty("arinc717_settings")]
        public Arinc717GlobalSettings Arinc717Settings = new Arinc717GlobalSettings();

        [JsonProperty("filters")]
        public List<FilterDefinition> Filters = new List<FilterDefinition>();

        /// <summary>
        /// Keyed by port name. Deserialize calls SetupParameters on each value and adds a
        /// translation for every parameter it lists.
        /// </summary>
        [JsonProperty("ports")]
        public Dictionary<string, PortDefinition> Ports = new Dictionary<string, PortDefinition>();

        /// <summary>
        /// Keyed by translation key. GetSourceKey derives the data source from the key prefix, and
        /// AddMissingDefaults relies on fixed keys such as GPS_TRK or ANALOG1.
        /// </summary>
        [JsonProperty("translations")]
        public Dictionary<string, TranslationBase> Translations = new Dictionary<string, TranslationBase>();

        [JsonProperty("key_parameters")]
        public Dictionary<string, string> KeyParameters = new Dictionary<string, string>();

        /// <summary>
        /// Block instanctiation and static factory constructor
        /// </summary>
        private TranslationTemplate() { }

        /// <summary>
        /// Accepts only non-empty names made of ASCII letters, digits and spaces: "Fleet 7" passes,
        /// while "Fleet-7" and null fail.
        /// </summary>
        public static bool ValidateName(string nameCandidate)
        {
            // The null test must come first because Regex.IsMatch throws ArgumentNullException for
            // null input; an empty string would fail the + pattern anyway.
            if (nameCandidate == null || nameCandidate.Equals(string.Empty))
                return false;

            return Regex.IsMatch(nameCandidate, "^[a-zA-Z0-9 ]+$");
        }

        /// <summary>
        /// Sets Name as given and a new GUID string, then fills in the built-in translations and
        /// three default ports through AddMissingDefaults.
        /// </summary>
        public static TranslationTemplate Create(string name)
        {
            var template = new TranslationTemplate() { Name = name, Guid = System.Guid.NewGuid().ToString() };
            AddMissingDefaults(template);
            return template;
        }

        /// <summary>
        /// Brings a template's built-in translations to their expected state, and a second call
        /// changes nothing further. Each entry is added only when its key is missing. Settings
        /// inside an if on AddIfMissing apply only to new entries, while assignments outside it
        /// overwrite stored values on every call. Those forced assignments use the as-cast result
        /// directly, so each such key must hold an AnalogTranslation.
        /// </summary>
        public static void AddMissingDefaults(TranslationTemplate template)
        {
            // Add default ObdeNo translations if they are missing from a translation.
            if (AddIfMissing(template, "GPS_CALVAREX", NewTranslation("GPS", "Calbefen", "deg", -90.0, 90.0)))
                (template.Translations["GPS_CALVAREX"] as AnalogTranslation).Graph = false;

            if (AddIfMissing(template, "GPS_LON", NewTranslation("GPS", "Longitude", "deg", -180.0, 180.0)))
                (template.Translations["GPS_LON"] as AnalogTranslation).Graph = false;

            // Added if absent, and its Units are reset to ft on every call whether or not it was
            // just added.
            AddIfMissing(template, "GPS_ALT", NewTranslation("GPS", "GPS Altitude", "ft", 0.0, 26000.0));
            ((template.Translations["GPS_ALT"]) as AnalogTranslation).Units = "ft";

            // The new entry is created with ft/min and then forced to fpm, so after this method
            // the units read fpm.
            AddIfMissing(template, "GPS_VERTICAL_SPEED", NewTranslation("GPS", "GPS Vertical Speed", "ft/min", -4000.0, 4000.0));
            ((template.Translations["GPS_VERTICAL_SPEED"]) as AnalogTranslation).Units = "fpm";

            AddIfMissing(template, "TERRAIN_ELEVATION", NewTranslation("GPS", "Terrain Elevation", "ft", 0.0, 26000.0));
            ((template.Translations["TERRAIN_ELEVATION"]) as AnalogTranslation).Units = "ft";

            AddIfMissing(template, "GPS_ALTITUDE_AGL", NewTranslation("GPS", "GPS Altitude AGL", "ft", 0.0, 26000.0));
            ((template.Translations["GPS_ALTITUDE_AGL"]) as AnalogTranslation).Units = "ft";

            // Wrap is set only on creation, but Graph and the °T units are forced each time.
            if (AddIfMissing(template, "GPS_TRK", NewTranslation("GPS", "Track", "°T", 0.0, 360.0)))
                ((template.Translations["GPS_TRK"]) as AnalogTranslation).Wrap = true;
            (template.Translations["GPS_TRK"] as AnalogTranslation).Graph = true;
            (template.Translations["GPS_TRK"] as AnalogTranslation).Units = "°T";

            // Name and units are forced each time. Max is reset only when above 2000, so a stored
            // Max of 2500 becomes 500 while 1500 is kept.
            AddIfMissing(template, "GPS_SPD", NewTranslation("GPS", "Ground Speed", "kts", 0.0, 500.0));
            var gpsSpd = (template.Translations["GPS_SPD"] as AnalogTranslation);
            gpsSpd.Name = "Ground Speed";
            gpsSpd.Units = "kts";
            if (gpsSpd.Max > 2000)
                gpsSpd.Max = 500.0;

            AddIfMissing(template, "GPS_HDOP", NewTranslation("GPS", "GPS HDOP", "", 0.0, 100.0));
            // Presence is recorded before the add, so a VDOP entry created now ends disabled even
            // though NewTranslation enables it. An existing entry keeps its own Enabled value.
            var isVdopEnabled = template.Translations.ContainsKey("GPS_VDOP");
            AddIfMissing(template, "GPS_VDOP", NewTranslation("GPS", "GPS VDOP", "", 0.0, 100.0));
            var gpsVdop = (template.Translations["GPS_VDOP"] as AnalogTranslation);
            gpsVdop.Enabled = isVdopEnabled && gpsVdop.Enabled;

            // Creates ANALOG1 to ANALOG8 with a 0 to 28 range. Name, group and type are written
            // only for newly added keys, so renamed inputs keep their names.
            for (int i = 1; i <= 8; i++)
            {
                string key = "ANALOG" + i.ToString();
                if (AddIfMissing(template, key, new AnalogTranslation()))
                {
                    template.Translations[key].Name = "Analog " + i.ToString();
                    template.Translations[key].Group = "Analog";
                    template.Translations[key].Type = "ANALOG";
                    if (template.Translations[key] is AnalogTranslation)
                    {
                        (template.Translations[key] as AnalogTranslation).Min = 0.0;
                        (template.Translations[key] as AnalogTranslation).Max = 28.0;
                    }
                }
            }

            // DIGITAL1 to DIGITAL8 follow the same pattern, but the group check below runs for
            // every key and moves any digital input still grouped as Analog into Digital.
            for (int i = 1; i <= 8; i++)
            {
                string key = "DIGITAL" + i.ToString();
                if (AddIfMissing(template, key, new DigitalTranslation()))
                {
                    (template.Translations[key] as DigitalTranslation).Name = "Digital " + i.ToString();
                    (template.Translations[key] as DigitalTranslation).Group = "Digital";
                    (template.Translations[key] as DigitalTranslation).Type = "DIGITAL";
                }
                // Make sure get new group
                if (template.Translations[key].Group.Equals("Analog"))
                    template.Translations[key].Group = "Digital";
            }

            // Resolution and the short name Pitch are forced on every call, replacing the longer
            // name NewTranslation gives a new entry; roll follows the same pattern.
            AddIfMissing(template, "IMU_PITCH", NewTranslation("IMU", "IMU Pitch", "deg", -90.0, 90.0));
            (template.Translations["IMU_PITCH"] as AnalogTranslation).Resolution = 0.1;
            (template.Translations["IMU_PITCH"] as AnalogTranslation).Name = "Pitch";

            AddIfMissing(template, "IMU_ROLL", NewTranslation("IMU", "IMU Roll", "deg", -90.0, 90.0));
            (template.Translations["IMU_ROLL"] as AnalogTranslation).Resolution = 0.1;
            (template.Translations["IMU_ROLL"] as AnalogTranslation).Name = "Roll";

            // IMU_HEAD_T is dropped from any template that has it, leaving IMU_HDG_M as the
            // heading entry.
            if (template.Translations.ContainsKey("IMU_HEAD_T"))
                template.Translations.Remove("IMU_HEAD_T");

            // Wrap is set only when the entry is created, while name, graphing, resolution and °M
            // units are forced each time.
            if (AddIfMissing(template, "IMU_HDG_M", NewTranslation("IMU", "IMU Heading (Magnetic)", "°M", 0.0, 360.0)))
                (template.Translations["IMU_HDG_M"] as AnalogTranslation).Wrap = true;
            (template.Translations["IMU_HDG_M"] as AnalogTranslation).Name = "Heading";
            (template.Translations["IMU_HDG_M"] as AnalogTranslation).Graph = true;
            (template.Translations["IMU_HDG_M"] as AnalogTranslation).Resolution = 0.1;
            (template.Translations["IMU_HDG_M"] as AnalogTranslation).Units = "°M";

            AddIfMissing(template, "IMU_ACCEL_X", NewTranslation("IMU", "Longitudinal Acceleration", "m/s²", -30.0, 30.0));
            (template.Translations["IMU_ACCEL_X"] as AnalogTranslation).Name = "Longitudinal Acceleration";
            // SetAcceleration keeps g units with a ±4 range, or otherwise forces m/s² with ±30. A
            // new entry starts in m/s², so it takes the second branch.
            SetAcceleration(template.Translations["IMU_ACCEL_X"] as AnalogTranslation);

            AddIfMissing(template, "IMU_ACCEL_Y", NewTranslation("IMU", "Lateral Acceleration", "m/s²", -30.0, 30.0));
            (template.Translations["IMU_ACCEL_Y"] as AnalogTranslation).Name = "Lateral Acceleration";
            SetAcceleration(template.Translations["IMU_ACCEL_Y"] as AnalogTranslation);

            AddIfMissing(template, "IMU_ACCEL_Z", NewTranslation("IMU", "Vertical Acceleration", "m/s²", -30.0, 30.0));
            (template.Translations["IMU_ACCEL_Z"] as AnalogTranslation).Name = "Vertical Acceleration";
            SetAcceleration(template.Translations["IMU_ACCEL_Z"] as AnalogTranslation);

            AddIfMissing(template, "IMU_G", NewTranslation("IMU", "Acceleration G", "g", -1.0, 3.0));
            (template.Translations["IMU_G"] as AnalogTranslation).Name = "Acceleration G";
            (template.Translations["IMU_G"] as AnalogTranslation).Resolution = 0.01;

            // The rate entries are created with ±90, but their range is forced to ±30 right after
            // on every call, so the creation range never survives.
            AddIfMissing(template, "IMU_PITCH_RATE", NewTranslation("IMU", "Pitch Rate", "deg/s", -90.0, 90.0));
            (template.Translations["IMU_PITCH_RATE"] as AnalogTranslation).Resolution = 0.01;
            (template.Translations["IMU_PITCH_RATE"] as AnalogTranslation).Min = -30.0;
            (template.Translations["IMU_PITCH_RATE"] as AnalogTranslation).Max = 30.0;

            AddIfMissing(template, "IMU_ROLL_RATE", NewTranslation("IMU", "Roll Rate", "deg/s", -90.0, 90.0));
            (template.Translations["IMU_ROLL_RATE"] as AnalogTranslation).Resolution = 0.01;
            (template.Translations["IMU_ROLL_RATE"] as AnalogTranslation).Min = -30.0;
            (template.Translations["IMU_ROLL_RATE"] as AnalogTranslation).Max = 30.0;

            AddIfMissing(template, "IMU_YAW_RATE", NewTranslation("IMU", "Yaw Rate", "deg/s", -90.0, 90.0));
            (template.Translations["IMU_YAW_RATE"] as AnalogTranslation).Resolution = 0.01;
            (template.Translations["IMU_YAW_RATE"] as AnalogTranslation).Min = -30.0;
            (template.Translations["IMU_YAW_RATE"] as AnalogTranslation).Max = 30.0;

            // The magnetometer axes and the field magnitude are created without units and flagged
            // Internal each time.
            AddIfMissing(template, "IMU_MAG_X", NewTranslation("IMU", "IMU Magnetometer X", "", -90.0, 90.0));
            (template.Translations["IMU_MAG_X"] as AnalogTranslation).Resolution = 0.01;
            (template.Translations["IMU_MAG_X"] as AnalogTranslation).Internal = true;

            AddIfMissing(template, "IMU_MAG_Y", NewTranslation("IMU", "IMU Magnetometer Y", "", -90.0, 90.0));
            (template.Translations["IMU_MAG_Y"] as AnalogTranslation).Resolution = 0.01;
            (template.Translations["IMU_MAG_Y"] as AnalogTranslation).Internal = true;

            AddIfMissing(template, "IMU_MAG_Z", NewTranslation("IMU", "IMU Magnetometer Z", "", -90.0, 90.0));
            (template.Translations["IMU_MAG_Z"] as AnalogTranslation).Resolution = 0.01;
            (template.Translations["IMU_MAG_Z"] as AnalogTranslation).Internal = true;

            AddIfMissing(template, "IMU_MAG_MAGNITUDE", NewTranslation("IMU", "Magnetic Field", "", 0.0, 2.0));
            (template.Translations["IMU_MAG_MAGNITUDE"] as AnalogTranslation).Resolution = 0.01;
            (template.Translations["IMU_MAG_MAGNITUDE"] as AnalogTranslation).Internal = true;

            // The raw pitot and static pressures are forced to Internal with Graph on. Their group
            // is reassigned even though NewTranslation already set it, so an entry whose group was
            // changed is put back.
            AddIfMissing(template, "PITOT_FILTERED", NewTranslation("Pitot Static", "Pitot filtered", "psi", -0.2, 5.0));
            (template.Translations["PITOT_FILTERED"] as AnalogTranslation).Graph = true;
            (template.Translations["PITOT_FILTERED"] as AnalogTranslation).Group = "Pitot Static";
            (template.Translations["PITOT_FILTERED"] as AnalogTranslation).Resolution = 0.1;
            (template.Translations["PITOT_FILTERED"] as AnalogTranslation).Internal = true;

            AddIfMissing(template, "PITOT_MOMENTARY", NewTranslation("Pitot Static", "Pitot momentary", "psi", -0.2, 5.0));
            (template.Translations["PITOT_MOMENTARY"] as AnalogTranslation).Graph = true;
            (template.Translations["PITOT_MOMENTARY"] as AnalogTranslation).Group = "Pitot Static";
            (template.Translations["PITOT_MOMENTARY"] as AnalogTranslation).Resolution = 0.1;
            (template.Translations["PITOT_MOMENTARY"] as AnalogTranslation).Internal = true;

            AddIfMissing(template, "PITOT_AIRSPEED", NewTranslation("Pitot Static", "Indicated Airspeed", "kts", 0.0, 500.0));
            (template.Translations["PITOT_AIRSPEED"] as AnalogTranslation).Name = "Indicated Airspeed";

            // Remove in 1.0.12
            if (template.Translations.ContainsKey("PITOT_TEMP"))
                template.Translations.Remove("PITOT_TEMP");

            AddIfMissing(template, "STATIC_FILTERED", NewTranslation("Pitot Static", "Static filtered", "psi", -0.2, 16.0));
            (template.Translations["STATIC_FILTERED"] as AnalogTranslation).Graph = true;
            (template.Translations["STATIC_FILTERED"] as AnalogTranslation).Group = "Pitot Static";
            (template.Translations["STATIC_FILTERED"] as AnalogTranslation).Resolution = 0.1;
            (template.Translations["STATIC_FILTERED"] as AnalogTranslation).Internal = true;

            AddIfMissing(template, "STATIC_MOMENTARY", NewTranslation("Pitot Static", "Static momentary", "psi", -0.2, 16.0));
            (template.Translations["STATIC_MOMENTARY"] as AnalogTranslation).Graph = true;
            (template.Translations["STATIC_MOMENTARY"] as AnalogTranslation).Group = "Pitot Static";
            (template.Translations["STATIC_MOMENTARY"] as AnalogTranslation).Resolution = 0.1;
            (template.Translations["STATIC_MOMENTARY"] as AnalogTranslation).Internal = true;

            // Same pattern as GPS_VERTICAL_SPEED: created with ft/min, then forced to fpm.
            AddIfMissing(template, "STATIC_VERTICAL_SPEED", NewTranslation("Pitot Static", "Vertical Speed", "ft/min", -4000.0, 4000.0));
            (template.Translations["STATIC_VERTICAL_SPEED"] as AnalogTranslation).Units = "fpm";

            AddIfMissing(template, "STATIC_ALTITUDE", NewTranslation("Pitot Static", "Pressure Altitude", "ft", 0.0, 40000.0));
            (template.Translations["STATIC_ALTITUDE"] as AnalogTranslation).Name = "Pressure Altitude";

            // Remove in 1.0.12
            if (template.Translations.ContainsKey("STATIC_TEMP"))
                template.Translations.Remove("STATIC_TEMP");

            // Device readings under the Internal group. Battery Voltage's Max is forced to 13 each
            // call, and the two rate entries below are also kept out of CSV output by CSVEnabled
            // false.
            AddIfMissing(template, "OBDENO_BATTERY_VOLTAGE", NewTranslation("Internal", "Battery Voltage", "V", 0.0, 13.0));
            (template.Translations["OBDENO_BATTERY_VOLTAGE"] as AnalogTranslation).Internal = true;
            (template.Translations["OBDENO_BATTERY_VOLTAGE"] as AnalogTranslation).Resolution = 0.01;
            (template.Translations["OBDENO_BATTERY_VOLTAGE"] as AnalogTranslation).Max = 13.0;

            AddIfMissing(template, "OBDENO_WIFI_LINK_QUALITY", NewTranslation("Internal", "WiFi Link Quality", "%", 0.0, 100.0));
            (template.Translations["OBDENO_WIFI_LINK_QUALITY"] as AnalogTranslation).Internal = true;

            AddIfMissing(template, "OBDENO_WIFI_SIGNAL_LEVEL", NewTranslation("Internal", "WiFi Signal Level", "%", 0.0, 100.0));
            (template.Translations["OBDENO_WIFI_SIGNAL_LEVEL"] as AnalogTranslation).Internal = true;

            AddIfMissing(template, "OBDENO_WIFI_TRANSFER_RATE", NewTranslation("Internal", "WiFi Transfer Rate", "", 0.0, 54.0));
            (template.Translations["OBDENO_WIFI_TRANSFER_RATE"] as AnalogTranslation).Internal = true;

            AddIfMissing(template, "OBDENO_TEMP", NewTranslation("Internal", "Temperature", "°C", -20.0, 60.0));
            (template.Translations["OBDENO_TEMP"] as AnalogTranslation).Internal = true;

            AddIfMissing(template, "OBDENO_ANALOG_RATE", NewTranslation("Internal", "Analog Rate", "Hz", 0.0, 50.0));
            (template.Translations["OBDENO_ANALOG_RATE"] as AnalogTranslation).Internal = true;
            (template.Translations["OBDENO_ANALOG_RATE"] as AnalogTranslation).CSVEnabled = false;

            AddIfMissing(template, "OBDENO_IMU_RATE", NewTranslation("Internal", "IMU Rate", "Hz", 0.0, 50.0));
            (template.Translations["OBDENO_IMU_RATE"] as AnalogTranslation).Internal = true;
            (template.Translations["OBDENO_IMU_RATE"] as AnalogTranslation).CSVEnabled = false;

            // Line Power is a digital input, which NewTranslation cannot build because it returns
            // only AnalogTranslation, so it is created inline. An existing entry is not touched.
            if (!template.Translations.ContainsKey("OBDENO_LINE_POWER"))
            {
                template.Translations.Add("OBDENO_LINE_POWER",
                    new DigitalTranslation()
                    {
                        Name = "Line Power",
                        Group = "Internal ",
                        Type = "DIGITAL",
                        Source = "ObdeNo",
                        Internal = true,
                        Enabled = true,
                        ActiveHigh = true
                    });
            }

            // Add default ports if there are none
            if (template.Ports.Count == 0)
            {
                // The three default ports are added only when the template has none, so a template
                // with any port gets no extra ones.
                template.Ports.Add("Port A", new DefaultPortDefinition());
                template.Ports.Add("Port B", new DefaultPortDefinition());
                template.Ports.Add("Port C", new DefaultPortDefinition());
            }
        }

        /// <summary>
        /// Keeps g only when the unit string is exactly "g"; any other unit is set to m/s². Both
        /// branches set resolution 0.01. For example, a stored g entry with range ±2 becomes ±4.
        /// </summary>
        private static void SetAcceleration(AnalogTranslation translation)
        {
            if (translation.Units == "g")
            {
                translation.Max = 4.0;
                translation.Min = -4.0;
                translation.Resolution = 0.01;
            }
            else
            {
                translation.Units = "m/s²";
                translation.Max = 30.0;
                translation.Min = -30.0;
                translation.Resolution = 0.01;
            }
        }

        /// <summary>
        /// Returns true only when it inserted the entry, which callers use to decide whether to
        /// apply creation-only settings. An existing entry is left untouched and the passed object
        /// is discarded.
        /// </summary>
        private static bool AddIfMissing(TranslationTemplate template, string key, TranslationBase translation)
        {
            if (!template.Translations.ContainsKey(key))
            {
                template.Translations.Add(key, translation);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds an enabled, graphed analog translation. Callers that need other Graph, Wrap,
        /// Resolution or Internal settings change them after AddIfMissing.
        /// </summary>
        public static AnalogTranslation NewTranslation(string group, string name, string units, double min, double max)
        {
            return new AnalogTranslation()
            {
                Group = group,
                Name = name,
                Units = units,

                Min = min,
                Max = max,
                Enabled = true,
                Graph = true
            };
        }

        /// <summary>
        /// Copies through a JSON round-trip with the same converters Deserialize uses, giving a
        /// separate object graph. Unlike Deserialize it runs no migrations or defaults, and
        /// JsonIgnore members come back with their initial values.
        /// </summary>
        public static TranslationTemplate Clone(TranslationTemplate original)
        {
            return JsonConvert.DeserializeObject<TranslationTemplate>(
                JsonConvert.SerializeObject(original),
                new TranslationConverter(), new FilterConverter(), new PortConverter(), new ParameterFilterConverter());
        }

        /// <summary>
        /// Writes without the custom converters; Deserialize supplies them when the text is read
        /// back.
        /// </summary>
        public static string Serialize(TranslationTemplate template)
        {
            return JsonConvert.SerializeObject(template);
        }

        public static TranslationTemplate Deserialize(string json)
        {
            // The same four converters are passed in Clone.
            var template = JsonConvert.DeserializeObject<TranslationTemplate>(json, new TranslationConverter(), new FilterConverter(), new PortConverter(), new ParameterFilterConverter());

            // Migrate from 1.0.15
            foreach (var translation in template.Translations.Values)
            {
                if (translation is Arinc429Translation)
                {
                    var a429 = translation as Arinc429Translation;
                    if (a429.Scale.HasValue)
                    {
                        // For example, a Scale of 0.5 becomes CoefficientB 0.5 and Scale becomes
                        // null.
                        a429.CoefficientB = a429.Scale.Value;
                        a429.Scale = null;
                    }
                }

                if (translation is Arinc717Translation)
                {
                    var a717 = translation as Arinc717Translation;
                    if (a717.Scale.HasValue)
                    {
                        a717.CoefficientB = a717.Scale.Value;
                        a717.Scale = null;
                    }
                    // SampleScale is applied after Scale, so when both are present CoefficientB
                    // ends with SampleScale's value.
                    if (a717.SampleScale.HasValue)
                    {
                        a717.CoefficientB = a717.SampleScale.Value;
                        a717.SampleScale = null;
                    }
                    // Called for every ARINC 717 translation; it builds samples only when none
                    // exist yet.
                    UpdateDecodingSamples(a717);
                }
            }

            // Update any port parameters
            foreach (var port in template.Ports.Values)
            {
                // SetupParameters must run before Parameters is read, because the shown port
                // classes fill their lists only there.
                port.SetupParameters();
                foreach (var p in port.Parameters)
                {
                    // The key is the port prefix plus the parameter index, so AERODYNE_DAU_ with
                    // index 4 gives AERODYNE_DAU_4. An existing key is kept as it is, so user
                    // edits survive, and two ports of the same type share one set of keys.
                    var key = port.Prefix + p.Index.ToString();
                    if (!template.Translations.ContainsKey(key))
                    {
                        template.Translations.Add(key,
                            new AnalogTranslation()
                            {
                                Enabled = true,
                                Group = port.GroupName,
                                Internal = false,
                                Name = p.Name,

                                Max = p.Max,
                                Min = p.Min,
                                Units = p.Units
                            });
                    }
                }
            }

            // Defaults run after the port entries and before the upgrades, so UpdateDataSources
            // also assigns a SourceKey to the built-ins just added.
            AddMissingDefaults(template);

            UpdateDataSources(template);

            UpdateArinc429GlobalOptions(template);

            // Stamped last because both upgrade steps test the value read from JSON; setting it
            // earlier would skip them.
            template.Version = 2;

            return template;
        }

        /// <summary>
        /// Upgrade for templates below Version 1. For enabled ARINC 717 export options, DataType
        /// becomes Int or UInt according to Signed, and every translation gets a SourceKey derived
        /// from its key.
        /// </summary>
        private static void UpdateDataSources(TranslationTemplate template)
        {
            if (template.Version >= 1)
                return;

            foreach (var translation in template.Translations)
            {
                if (translation.Value.Arinc717ExportParameterOptions != null && translation.Value.Arinc717ExportParameterOptions.Enabled)
                {
                    translation.Value.Arinc717ExportParameterOptions.DataType = translation.Value.Arinc717ExportParameterOptions.Signed ? "Int" : "UInt";
                }
                translation.Value.SourceKey = GetSourceKey(translation.Key);
            }
        }

        private static void UpdateDecodingSamples(Arinc717Translation arinc717)
        {
            // Runs only when words and subframes are listed but no samples exist, so a template
            // that already has samples is never rebuilt. Each word becomes its own sample with one
            // word description covering the same bit range.
            if (arinc717.Words.Count > 0 && arinc717.Subframes.Count > 0 && arinc717.Samples.Count == 0)
            {
                // SampleType comes from the translation's Signed flag.
                arinc717.SampleType = arinc717.Signed ? Arinc717Translation.Arinc717SampleTypes.Signed : Arinc717Translation.Arinc717SampleTypes.Unsigned;
                foreach (var word in arinc717.Words)
                {
                    var description = new Arinc717SampleDescription
                    {
                        SubFrame1 = false,
                        SubFrame2 = false,
                        SubFrame3 = false,
                        SubFrame4 = false
                    };

                    var wordDescription = new Arinc717WordDescription();
                    wordDescription.WordIndex = word;
                    // Built from StartBit and StopBit; with StartBit 1 and StopBit 12 it gives
                    // 4095 - 0 = 0x0FFF.
                    wordDescription.Mask = (ushort)(((int)System.Math.Pow(2, arinc717.StopBit) - 1) - ((int)System.Math.Pow(2, arinc717.StartBit - 1) - 1));
                    // Shift is the negated bit offset: StartBit 5 and StopBit 12 give mask 4095 -
                    // 15 = 0x0FF0 and shift -4.
                    wordDescription.Shift = (short)-(arinc717.StartBit - 1);
                    description.Words.Add(wordDescription);

                    // Marks each listed subframe from 1 to 4 and ignores other numbers: Subframes
                    // {1, 3} set only SubFrame1 and SubFrame3.
                    foreach (var subframe in arinc717.Subframes)
                    {
                        switch (subframe)
                        {
                            case 1:
                                description.SubFrame1 = true;
                                break;
                            case 2:
                                description.SubFrame2 = true;
                                break;
                            case 3:
                                description.SubFrame3 = true;
                                break;
                            case 4:
                                description.SubFrame4 = true;
                                break;
                        }
                    }

                    arinc717.Samples.Add(description);
                }
            }
        }

        /// <summary>
        /// Maps a translation key to its data source. Built-in keys are their own source, and
        /// ARINC717- and ARINC429-prefixed keys collapse to the bus name. Anything else, such as a
        /// port key like AKV_ETM1000_3, yields null.
        /// </summary>
        private static string GetSourceKey(string key)
        {
            if (key.StartsWith("GPS")
                || key.StartsWith("IMU")
                || key.StartsWith("PITOT")
                || key.StartsWith("STATIC")
                || key.StartsWith("OBDENO")
                || key.StartsWith("TERRAIN_ELEVATION")
                || key.StartsWith("ANALOG")
                || key.StartsWith("DIGITAL"))
                return key;

            // Checked after the built-in prefixes, so ARINC717_X returns ARINC717.
            if (key.StartsWith("ARINC717"))
                return "ARINC717";

            if (key.StartsWith("ARINC429"))
                return "ARINC429";

            return null;
        }

        /// <summary>
        /// Copies the legacy per-channel flip-bit flags into the channel options only for templates
        /// below Version 2. Newer templates keep the channel settings read from JSON.
        /// </summary>
        private static void UpdateArinc429GlobalOptions(TranslationTemplate template)
        {
            if (template.Version >= 2)
            {
                return;
            }

            template.Arinc429ChannelA.FlipBits = template.Arinc429ChannelAFlipBits;
            template.Arinc429ChannelB.FlipBits = template.Arinc429ChannelBFlipBits;
        }
    }
}
