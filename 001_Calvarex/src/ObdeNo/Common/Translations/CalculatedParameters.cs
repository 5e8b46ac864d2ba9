/*
 * Four boolean switches read from JSON under snake_case keys; each is false unless the template
 * sets it.
 */
using Calvarex.ObdeNo.Common;
using Calvarex.ObdeNo.Common.Input;
using Calvarex.ObdeNo.Common.Processing;
using Calvarex.ObdeNo.Common.Processing.IirFilters;
using Calvarex.ObdeNo.Common.Transformations;
using Newtonsoft.Json;

namespace Calvarex.ObdeNo.Common.Translations
{
	public class CalculatedParameters
	{
		[JsonProperty("pitot_pressure")]
		public bool PitotPressure;

		[JsonProperty("static_pressure")]
		public bool StaticPressure;

		[JsonProperty("eas")]
		public bool EAS;

		[JsonProperty("tas")]
		public bool TAS;
	}
}
