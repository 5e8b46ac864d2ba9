/*
 * Extends the analog settings with the ARINC 717 sample layout: a sample type, a list of sample
 * descriptions and a per-sample bit count, plus obsolete word, subframe, bit-range and scale
 * fields. Clone round-trips through JSON, and ValidateWordIndex checks word index text.
 */
using System.Collections.Generic;
using Calvarex.ObdeNo.Common.Input;
using Calvarex.ObdeNo.Common.Processing;
using Calvarex.ObdeNo.Common.Transformations;
using Calvarex.ObdeNo.Common.Translations.Export;
using Newtonsoft.Json;
using System;
using System.Text.RegularExpressions;

namespace Calvarex.ObdeNo.Common.Translations
{
	public class Arinc717Translation : AnalogTranslation
	{
		[JsonProperty("words")]
		[Obsolete]
		public List<int> Words = new List<int>();

		[JsonProperty("sub_frames")]
		[Obsolete]
		public List<int> Subframes = new List<int>();

		[JsonProperty("start_bit")]
		[Obsolete]
		public int StartBit = 1;

		[JsonProperty("stop_bit")]
		[Obsolete]
		public int StopBit = 12;

		[JsonProperty("scale")]
		[Obsolete]
		public double? Scale;

		[JsonProperty("signed")]
		[Obsolete]
		public bool Signed;

		/// <summary>
		/// SampleType defaults to Unsigned, the first enum member.
		/// </summary>
		public enum Arinc717SampleTypes { Unsigned, Signed } 
		[JsonProperty("sample_type")]
		public Arinc717SampleTypes SampleType;

		[JsonProperty("samples")]
		public List<Arinc717SampleDescription> Samples = new List<Arinc717SampleDescription>();

		[JsonProperty("sample_scaler")]
		[Obsolete("Use CoefficientB instead.")]
		public double? SampleScale;

		[JsonProperty("sample_bit_count")]
		public int SampleBitCount = 12;

		/// <summary>
		/// Follows Json.NET's ShouldSerialize convention: returning false keeps Words and Subframes
		/// out of written JSON while they are still read, so Clone returns both lists empty.
		/// </summary>
		public bool ShouldSerializeWords()
		{
			return false;
		}

		public bool ShouldSerializeSubframes()
		{
			return false;
		}

		public static Arinc717Translation Clone(Arinc717Translation original)
		{
			return JsonConvert.DeserializeObject<Arinc717Translation>(JsonConvert.SerializeObject(original), new TranslationConverter());
		}

		public static bool ValidateWordIndex(string wordIndexCandidate)
		{
			// Accepts digits only, with no sign: "12" passes, while "-1", "1a" and "" fail; the
			// numeric range is not checked.
			if (string.IsNullOrEmpty(wordIndexCandidate))
				return false;

			return Regex.IsMatch(wordIndexCandidate, @"^[0-9]+$");
		}
	}
}
