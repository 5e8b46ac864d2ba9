/*
 * Extends the analog settings with fields for one ARINC 429 word: label, optional SDI, bit count,
 * channel, signedness, heading, status handling and optional BCD, discrete, mask and shift
 * overrides. Clone round-trips through JSON like the analog version, and ValidateLabel checks
 * candidate label text.
 */
using Calvarex.ObdeNo.Common.Input;
using Calvarex.ObdeNo.Common.Processing;
using Calvarex.ObdeNo.Common.Transformations;
using Calvarex.ObdeNo.Common.Translations.Export;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace Calvarex.ObdeNo.Common.Translations
{
	public class Arinc429Translation : AnalogTranslation
	{
		[JsonProperty("label")]
		public string Label;

		[JsonProperty("sdi")]
		public int? SDI;

		[JsonProperty("bits")]
		public int Bits;

		[JsonProperty("scale")]
		[Obsolete]
		public double? Scale;

		[JsonProperty("channel")]
		public int Channel = 1;

		[JsonProperty("signed")]
		public bool Signed = true;

		[JsonProperty("heading")]
		public bool Heading;

		[JsonProperty("ignore_status")]
		public bool IgnoreStatus;

		/// <summary>
		/// The nullable flags, mask and shift use null to mean not set, and DefaultValue(null)
		/// matches that.
		/// </summary>
		[JsonProperty("bcd")]
		[DefaultValue(null)]
		public bool? BCD;

		[JsonProperty("discrete")]
		[DefaultValue(null)]
		public bool? Discrete;

		[JsonProperty("mask")]
		[DefaultValue(null)]
		public UInt32? Mask;

		[JsonProperty("shift")]
		[DefaultValue(null)]
		public int? Shift;

		public static Arinc429Translation Clone(Arinc429Translation original)
		{
			return JsonConvert.DeserializeObject<Arinc429Translation>(JsonConvert.SerializeObject(original), new TranslationConverter());
		}

		public static bool ValidateLabel(string labelCandidate)
		{
			// Requires exactly three characters, then the regex allows only digits 0 to 7: "203"
			// passes, "208" fails the regex and "27" fails the length check.
			if (string.IsNullOrEmpty(labelCandidate) || labelCandidate.Length != 3)
				return false;

			return Regex.IsMatch(labelCandidate, @"^[0-7]+$");
		}
	}
}
