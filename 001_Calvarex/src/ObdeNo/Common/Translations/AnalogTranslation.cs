/*
 * Holds the JSON-mapped settings of an analog parameter: units, a min/max range with optional
 * clamping, resolution, four coefficients, a transformation expression, wrap and operational
 * ranges. Clone copies one by writing it to JSON and reading it back through TranslationConverter,
 * so every member is rebuilt from the text rather than shared.
 */
using System.Collections.Generic;
using Calvarex.ObdeNo.Common.Input;
using Calvarex.ObdeNo.Common.Processing;
using Calvarex.ObdeNo.Common.Transformations;
using Calvarex.ObdeNo.Common.Translations.Export;
using Newtonsoft.Json;
using System.ComponentModel;

namespace Calvarex.ObdeNo.Common.Translations
{
	public class AnalogTranslation : TranslationBase
	{
		[JsonProperty("units")]
		public string Units;

		[JsonProperty("min")]
		public double Min;

		[JsonProperty("max")]
		public double Max;

		[JsonProperty("clamp_to_range")]
		public bool ClampToRange;

		[JsonProperty("resolution")]
		public double Resolution = 1D;

		[JsonProperty("coeff_a")]
		public double CoefficientA;

		[JsonProperty("coeff_b")]
		public double CoefficientB = 1.0;

		[JsonProperty("coeff_c")]
		public double CoefficientC;

		[JsonProperty("coeff_d")]
		public double CoefficientD;

		[JsonProperty("transformation")]
		public string Transformation = "value";

		[JsonProperty("wrap")]
		[DefaultValue(false)]
		public bool Wrap;

		[JsonProperty("op_ranges")]
		public List<OperationalRange> OperationalRanges = new List<OperationalRange>();

		public static AnalogTranslation Clone(AnalogTranslation original)
		{
			return JsonConvert.DeserializeObject<AnalogTranslation>(JsonConvert.SerializeObject(original), new TranslationConverter());
		}
	}
}
