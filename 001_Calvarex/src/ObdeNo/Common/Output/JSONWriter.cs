/*
 * Holds the JSON shapes for flight data and coordinate exchange, and writes a FlightData to a file
 * as JSON built by hand on a buffered stream. The output is one object: the header fields, the
 * serialized translation template, and a data object mapping each key to an array of [timestamp,
 * value] pairs. Non-finite values are left out, whole values are written as integers, and the rest
 * are rounded to each pair's significant figures.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

using Calvarex.ObdeNo.Common.Translations;
using Calvarex.ObdeNo.Common.Processing;
using Calvarex.ObdeNo.Common.Utilities.LibraryManagement;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using CSUtilities.Converters;
using CSUtilities;

namespace Calvarex.ObdeNo.Common.Output
{
    [JsonConverter(typeof(DataJSONConverter))]
    public class DataPair
    {
        public long timestamp;
        public double value;
        /// <summary>
        /// Significant figures used when JSONWriter rounds a non-integer value; 7 unless given.
        /// </summary>
        public byte significant_figures = 7;

        public DataPair(long timestamp, double value)
        {
            this.timestamp = timestamp;
            this.value = value;
        }

        public DataPair(long timestamp, double value, byte significant_figures)
        {
            this.timestamp = timestamp;
            this.value = value;
            this.significant_figures = significant_figures;
        }
    }

    public class FlightData
    {
        [JsonProperty(PropertyName = "esn")]
        public string esn = string.Empty;
        [JsonProperty(PropertyName = "end")]
        public long end;
        [JsonProperty(PropertyName = "model_url")]
        public string model_url = string.Empty;
        [JsonProperty(PropertyName = "tail")]
        public string tail = string.Empty;
        [JsonProperty(PropertyName = "start")]
        public long start = long.MaxValue;
        [JsonProperty(PropertyName = "firmware")]
        public string Firmware = string.Empty;
        [JsonProperty(PropertyName = "data_version")]
        public int DataVersion = 2;
        [JsonProperty(PropertyName = "processed_time")]
        public long processed_time = 0;
        [JsonProperty(PropertyName = "data")]
        public Dictionary<string, List<DataPair>> Data = new Dictionary<string, List<DataPair>>();
    }

    public class MagneticDeclinationReq
    {
        [JsonProperty(PropertyName = "year")]
        public int Year;
        [JsonProperty(PropertyName = "month")]
        public int Month;
        [JsonProperty(PropertyName = "calbefen")]
        public double Calbefen;
        [JsonProperty(PropertyName = "longitude")]
        public double Longitude;
        [JsonProperty(PropertyName = "height")]
        public double Height;

        public MagneticDeclinationReq(int year, int month, double calvarex, double lng, double height)
        {
            Year = year;
            Month = month;
            Calbefen = calvarex;
            Longitude = lng;
            Height = height;
        }

        public MagneticDeclinationReq()
        {
        }
    }

    public class MagneticDeclinationResp
    {
        [JsonProperty(PropertyName = "declination")]
        public double Declination;

        public MagneticDeclinationResp(double declination)
        {
            Declination = declination;
        }

        public MagneticDeclinationResp()
        {
        }
    }

    public class Coord
    {
        [JsonProperty(PropertyName = "calvarex")]
        public double Calbefen;
        [JsonProperty(PropertyName = "lon")]
        public double Longitude;

        public Coord(double calvarex, double lon)
        {
            Calbefen = calvarex;
            Longitude = lon;
        }

        public Coord()
        {
        }
    }

    public class ElevationCoord : Coord
    {
        [JsonProperty(PropertyName = "elevation")]
        public int ElevationM = -9999;
    }

    public class JSONWriter
    {
        /// <summary>
        /// Shared by all calls and replaced at the start of each Write. A fresh NumberFormatInfo is
        /// culture-independent, so decimals use '.' whatever the machine's culture.
        /// </summary>
        private static System.Globalization.NumberFormatInfo mNumberFormat;
        public static void Write(string path, FlightData flightData, TranslationTemplate template)
        {
            mNumberFormat = new System.Globalization.NumberFormatInfo();
            mNumberFormat.NumberDecimalDigits = 8;

            //Perf Stream with 64kb write buffer
            using (var writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write), Encoding.UTF8, 65536))
            {
                // The header ends with a trailing comma so the data object can follow, and the
                // final brace closes the root object.
                AddHeader(writer, flightData, template);
                AddData(writer, flightData);
                writer.Write("}");
                writer.Close();
            }
        }

        private static void AddHeader(StreamWriter writer, FlightData flightData, TranslationTemplate template)
        {
            writer.Write("{\"esn\":\""); writer.Write(flightData.esn); writer.Write("\",");
            writer.Write("\"tail\":\""); writer.Write(flightData.tail); writer.Write("\",");
            writer.Write("\"start\":"); writer.Write(flightData.start); writer.Write(",");
            writer.Write("\"end\":"); writer.Write(flightData.end); writer.Write(",");
            writer.Write("\"model_url\":\""); writer.Write(flightData.model_url); writer.Write("\",");
            writer.Write("\"data_version\":"); writer.Write(flightData.DataVersion); writer.Write(",");
            writer.Write("\"firmware\":\""); writer.Write(flightData.Firmware); writer.Write("\",");
            writer.Write("\"processed_time\":"); writer.Write(flightData.processed_time); writer.Write(",");
            writer.Write("\"template\":"); writer.Write(TranslationTemplate.Serialize(template)); writer.Write(",");
        }

        private static void AddData(StreamWriter writer, FlightData flightData)
        {
            writer.Write("\"data\":{");
            // Suppresses the comma before the first entry, so members come out comma-separated.
            bool first = true;
            foreach (string header in flightData.Data.Keys)
            {
                if (first)
                    first = false;
                else
                    writer.Write(",");

                AddDataLine(writer, header, flightData.Data[header]);
            }
            writer.Write("}");
        }

        private static void AddDataLine(StreamWriter writer, string label, List<DataPair> pairs)
        {
            // A line break before each key puts one data series per line; whitespace between
            // members is still valid JSON.
            writer.Write("\r\n");
            writer.Write("\"" + label + "\":[");

            bool first = true;
            foreach (DataPair pair in pairs)
                first = AddPair(writer, pair, first);

            writer.Write("]");
        }

        private static bool AddPair(StreamWriter writer, DataPair pair, bool first)
        {
            // JSON has no NaN or infinity literal, so such pairs are dropped. The first flag comes
            // back unchanged so the next written pair gets no leading comma, and a list of only
            // such values becomes [].
            if (double.IsNaN(pair.value) || double.IsInfinity(pair.value))
                return first;

            if (first)
                first = false;
            else
                writer.Write(",");

            writer.Write("[");
            writer.Write(pair.timestamp);
            writer.Write(",");

            // Whole values, including 0, are written without a fraction, so 42.0 becomes 42. This
            // also keeps 0 away from the logarithm in RoundToSignificantDigits.
            if (pair.value % 1 == 0)
            {
                writer.Write(((long)pair.value).ToString());
            }
            else
            {
                writer.Write(Convert.ToString(RoundToSignificantDigits(pair.value, pair.significant_figures), mNumberFormat));
            }


            writer.Write("]");
            return first;
        }

        /// <summary>
        /// Rounds to the given number of significant figures by scaling the magnitude into [0.1,
        /// 1). For 1234.5678 and 7 digits, Floor(Log10) is 3 and scale is 10^4; 0.12345678 rounds
        /// to 0.1234568, giving 1234.568. Negative values are rounded on their magnitude, and
        /// Math.Round accepts 0 to 15 digits.
        /// </summary>
        static double RoundToSignificantDigits(double d, int digits)
        {
            double sign = d < 0 ? -1 : 1;
            d *= sign;
            double scale = Math.Pow(10, Math.Floor(Math.Log10(d)) + 1);
            return sign * scale * Math.Round(d / scale, digits);
        }

    }
}
