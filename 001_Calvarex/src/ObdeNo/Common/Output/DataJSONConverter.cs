/*
 * Plugs into Newtonsoft.Json to turn each DataPair into a two-element JSON array and back.
 */
using System;
using Calvarex.ObdeNo.Common.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CSUtilities.Converters
{
	/// <summary>
	/// Writes a DataPair as [timestamp, value], the value rounded to its significant figures, and
	/// reads that form back.
	/// </summary>
	public class DataJSONConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(DataPair);
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			var pair = (DataPair)value;
			writer.WriteStartArray();
			writer.WriteValue(pair.timestamp);
			// Decimal places are significant_figures - 1 - floor(log10 |value|), clamped to 0..15:
			// 1234.567 with 3 figures gives -1, clamped to 0, so 1235; 0.012345 gives 4, so
			// 0.0123. Zero, NaN and infinities are written unrounded, since their logarithm is not
			// finite.
			writer.WriteValue(pair.value == 0 || double.IsNaN(pair.value) || double.IsInfinity(pair.value) ? pair.value
				: Math.Round(pair.value, Math.Max(0, Math.Min(15, pair.significant_figures - 1 - (int)Math.Floor(Math.Log10(Math.Abs(pair.value)))))));
			writer.WriteEndArray();
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			var array = JArray.Load(reader);
			return new DataPair((long)array[0], (double)array[1]);
		}
	}
}
