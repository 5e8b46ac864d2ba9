/*
 * Holds the settings for an on/off parameter: the active level, display labels for both states,
 * and invert and graph-flip flags.
 */
using Calvarex.ObdeNo.Common.Processing;
using Calvarex.ObdeNo.Common.Translations.Export;
using Newtonsoft.Json;

namespace Calvarex.ObdeNo.Common.Translations
{
	public class DigitalTranslation : TranslationBase
	{
		[JsonProperty("active_high")]
		public bool ActiveHigh;

		[JsonProperty("active_label")]
		public string ActiveLabel = "Active";

		[JsonProperty("inactive_label")]
		public string InactiveLabel = "Inactive";

		[JsonProperty("invert")]
		public bool Invert;

		[JsonProperty("flip_graph")]
		public bool FlipGraph;

		public static DigitalTranslation Clone(DigitalTranslation original)
		{
			// Unlike the other Clone methods, this one passes no TranslationConverter and
			// deserializes straight into DigitalTranslation.
			return JsonConvert.DeserializeObject<DigitalTranslation>(JsonConvert.SerializeObject(original));
		}
	}
}
