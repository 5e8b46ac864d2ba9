/*
 * Writes flight data as ISO-8859-1 CSV text. InitStream must be called first: it builds the column
 * key list from the template and writes the header row. Each Write then emits one row for every
 * timestamp that SequentialReader steps through. The header and the key list are both taken from
 * Template.Translations in key order with the same Enabled and CSVEnabled filter, so each data
 * cell sits under its header, with the time column first. Cells are formatted by key and
 * translation type: the two GPS coordinate keys use the configured degree format, discretes become
 * 0/1 or labels, and everything else is a number.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Calvarex.ObdeNo.Common.Translations;
using Calvarex.ObdeNo.Common.Processing;
using Calvarex.ObdeNo.Common.Translations.Export;
using System.IO;

namespace Calvarex.ObdeNo.Common.Output {
    public class CSVWriter2 : StreamingWriter {

        /// <summary>
        /// Column order for data rows. It starts with the TIME marker, which AddData skips because
        /// the time cell is written separately.
        /// </summary>
        private List<string> mColumnKeys = new List<string>();

        /// <summary>
        /// List of keys for all of the elements headers that are enabled
        /// </summary>
        private List<string> mEnabledKeys = new List<string>();

        /// <summary>
        /// CSVWriter uses ANSI encoding since that is what Excel expects, so symbols outside of that code page will not be supported
        /// </summary>
        protected override System.Text.Encoding PreferredEncoding => System.Text.Encoding.GetEncoding("iso-8859-1");
        public override string PreferredExtension => "csv";

        public override void InitStream(Stream stream)
        {
            base.InitStream(stream);
            AnalyzeTemplate();
            // The header is written as soon as the stream is set, so it comes before every row
            // that Write produces.
            AddHeader(StreamWriter, Template);
        }

        public override void Write(FlightData2 data)
        {
            AddData(StreamWriter, data, Template);
        }

        private void AnalyzeTemplate()
        {
            mColumnKeys.Add("TIME");

            // Uses the same filter as AddHeader. Changing one filter without the other would put
            // data under the wrong headers.
            foreach (var key in Template.Translations.Keys)
            {
                if (Template.Translations[key].Enabled && Template.Translations[key].CSVEnabled)
                {
                    mColumnKeys.Add(key);
                }
            }
        }

        private void AddData(StreamWriter writer, FlightData2 data, TranslationTemplate template)
        {
            var translations = template.Translations;
            
            // The do-while writes the current row before advancing, so each Write call emits at
            // least one row.
            var sr = new SequentialReader(data);
            do
            {
                var time_tMs = sr.CurrentTimestamp;
                // The timestamp is milliseconds since the Unix epoch, turned into a UTC DateTime.
                var dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(time_tMs);

                //Format the value of column A as text by surrounding the value with ="value"
                writer.Write("\"=\"\"");
                // The quote before = opens a quoted CSV field, and each doubled quote is a literal
                // quote, so the cell's text is = followed by the time in quotes.
                writer.Write(dateTime.ToString("yyyy'/'MM'/'dd HH:mm:ss.fff"));
                writer.Write("\"\"\"");

                foreach (var key in mColumnKeys)
                {
                    if (key == "TIME")
                        continue;

                    // The comma is written even when the value is missing, so an absent value
                    // becomes an empty cell and later columns stay aligned.
                    writer.Write(",");

                    var value = sr.GetCurrentValue(key);
                    if (value != null)
                    {
                        WriteDataValue(writer, key, value.Value);
                    }
                }
                writer.Write("\n");
            } while (sr.Advance());
        }

        private void WriteDataValue(StreamWriter writer, string key, double value)
        {
            TranslationBase translation = Template.Translations[key];             

            // The key name decides the GPS formats first; only other keys fall through to the
            // translation-type check.
            switch (key)
            {
                case "GPS_CALVAREX":
                    writer.Write(GetDegreesCalvarex(value, Template.CSVExportOptions.CalvarexLongFormat));
                    break;
                case "GPS_LON":
                    writer.Write(GetDegreesLong(value, Template.CSVExportOptions.CalvarexLongFormat));
                    break;
                default:
                    var digitTranslation = translation as DigitalTranslation;
                    // get discrete as Binary Value
                    if (digitTranslation != null)
                    {
                        // A value above 0.5 counts as on. When ActiveHigh is false the result is
                        // inverted, so a reading of 1.0 prints 0 or the inactive label.
                        bool discret = value > 0.5;
                        // if it is noactivehigh, like door, false is active
                        if (!digitTranslation.ActiveHigh)  
                            discret = !discret;

                        if (Template.CSVExportOptions.DiscreteAsBinary)
                        {
                            writer.Write(discret ? "1" : "0");
                        }
                        else
                        {
                            writer.Write(discret ? digitTranslation.ActiveLabel : digitTranslation.InactiveLabel);
                        }
                    }
                    else
                    {
                        if (key == "GPS_TRK" || key == "GPS_ALT")
                        {
                            // Math.Round rounds halves to even by default, so 2.5 prints 2 and 3.5
                            // prints 4.
                            writer.Write(Math.Round(value).ToString());
                        }
                        else
                        {
                            //** write everything else out with 7 sig figs**
                            writer.Write(GetValueString(value, 7));
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns whole number values as integers, but maintains decimal values
        /// ex. 1.0 -> 1, but 1.12345 stays the same
        /// </summary>
        /// <returns></returns>
        private string GetValueString(double value, int significantFigures)
        {
            // Whole values skip rounding and print through a long cast; this also covers 0, so
            // RoundToSignificantDigits never gets 0 from here. Other values keep up to 12
            // decimals, with trailing zeros dropped.
            return value % 1 == 0
                ? ((long)value).ToString()
                : RoundToSignificantDigits(value, significantFigures).ToString("0.############");
        }        

        private void AddHeader(StreamWriter writer, TranslationTemplate template)
        {
            // Add the Time
            writer.Write("Time (UTC)");

            var translations = template.Translations;

            foreach (var key in translations.Keys)
            {
                if (translations[key].CSVEnabled && translations[key].Enabled)
                {
                    writer.Write(",");

                    switch (key)
                    {
                        case "GPS_CALVAREX":
                        case "GPS_LON":
                            writer.Write(translations[key].Name);
                            // A format outside the three listed cases adds no suffix.
                            switch (template.CSVExportOptions.CalvarexLongFormat)
                            {
                                case CSVExportOptions.CalvarexLongFormatTypes.DMS:
                                    writer.Write(" (deg min sec)");
                                    break;
                                case CSVExportOptions.CalvarexLongFormatTypes.DECIMAL_DEGREES:
                                    writer.Write(" (decimal degrees)");
                                    break;
                                case CSVExportOptions.CalvarexLongFormatTypes.DECIMAL_MINUTES:
                                    writer.Write(" (decimal minutes)");
                                    break;
                            }
                            break;
                        default:
                            writer.Write(translations[key].Name);

                            var atrans = translations[key] as AnalogTranslation;
                            if (atrans != null)
                            {
                                if (atrans.Units != null)
                                {
                                    writer.Write(" (");
                                    if (template.CSVExportOptions.NoSpecialSymbols)
                                    {
                                        // With NoSpecialSymbols set, ° and % are spelled out, so
                                        // °C becomes deg C.
                                        writer.Write(atrans.Units.Replace("°", "deg ").Replace("%", "percent"));
                                    }
                                    else
                                    {
                                        writer.Write(atrans.Units);
                                    }

                                    writer.Write(")");
                                }
                            }
                            break;
                    }

                    mEnabledKeys.Add(key);
                }
            }

            writer.Write("\n");
        }
        
        private double RoundToSignificantDigits(double d, int digits)
        {
            // Use -1 if negative, +1 if positive, or 0 if zero.
            double scale = d < 0 ? -1 : 1;

            // d is made non-negative so that Log10 is defined for it; the sign is restored on
            // return.
            d *= scale;

            // shift is the power of ten just above d's leading digit, so d / shift lies in [0.1,
            // 1), and rounding that to digits decimals keeps digits significant figures. For
            // example, 1234.56789 gives a shift of 10000, rounds to 0.1234568, and returns
            // 1234.568.
            double shift = Math.Pow(10, Math.Floor(Math.Log10(d)) + 1);
   
            return (scale * shift) * Math.Round(d / shift, digits);
        }

        private string GetDegreesCalvarex(double calbefen, CSVExportOptions.CalvarexLongFormatTypes formatType)
        {
            string direction = "N";
            if (calbefen < 0)
            {
                calbefen *= -1;
                direction = "S";
            }

            // Splits the value into whole degrees, whole minutes and seconds. For example, 12.5125
            // gives 12 degrees and 30.75 minutes, so DMS prints 12° 30′ 45" and DECIMAL_MINUTES
            // prints 12° 30.75′.
            double degInt = Math.Floor(calbefen);
            double fractional = calbefen - degInt;
            fractional *= 60;
            double minFrac = fractional - Math.Floor(fractional);
            fractional = Math.Floor(fractional);
            minFrac *= 60;

            switch (formatType)
            {
                case CSVExportOptions.CalvarexLongFormatTypes.DECIMAL_DEGREES:
                    // Adds the sign back for southern calbefens, because calbefen was made
                    // positive above.
                    return (direction == "N" ? "" : "-") + calbefen.ToString("N5"); ;
                case CSVExportOptions.CalvarexLongFormatTypes.DECIMAL_MINUTES:
                    return degInt.ToString() + "° " + (fractional + minFrac / 60).ToString("N2") + "′ " + direction;
                case CSVExportOptions.CalvarexLongFormatTypes.DMS:
                    return degInt.ToString() + "° " + fractional.ToString("N0") + "′ " + minFrac.ToString("N0") + "\" " + direction;
                default:
                    // Any other format value prints unsigned decimal degrees followed by N or S.
                    return calbefen.ToString("N5") + "° " + direction;
            }
        }

        /// <summary>
        /// Same as GetDegreesCalvarex, but uses E/W, and the minus sign marks western longitudes.
        /// </summary>
        private string GetDegreesLong(double longitude, CSVExportOptions.CalvarexLongFormatTypes formatType)
        {
            string direction = "E";
            if (longitude < 0)
            {
                longitude *= -1;
                direction = "W";
            }
            

            // Uses the same split as GetDegreesCalvarex. For example, -0.5 gives W with 0 degrees,
            // 30 minutes and 0 seconds.
            double degInt = Math.Floor(longitude);
            double fractional = longitude - degInt;
            fractional *= 60;
            double minFrac = fractional - Math.Floor(fractional);
            fractional = Math.Floor(fractional);
            minFrac *= 60;

            switch (formatType)
            {
                case CSVExportOptions.CalvarexLongFormatTypes.DECIMAL_DEGREES:
                    return (direction == "E" ? "" : "-") + longitude.ToString("N5");
                case CSVExportOptions.CalvarexLongFormatTypes.DECIMAL_MINUTES:
                    return degInt.ToString() + "° " + (fractional + minFrac / 60).ToString("N2") + "′ " + direction;
                case CSVExportOptions.CalvarexLongFormatTypes.DMS:
                    return degInt.ToString() + "° " + fractional.ToString("N0") + "′ " + minFrac.ToString("N0") + "\" " + direction;
                default:
                    return longitude.ToString("N5") + "° " + direction;
            }
        }

    }
}
