/*
 * Picks the concrete translation class from the JSON "type" value: ANALOG, DIGITAL, ARINC429 or
 * ARINC717.
 */
using Calvarex.ObdeNo.Common.Output;
using Calvarex.ObdeNo.Common.Translations;
using Newtonsoft.Json.Linq;
using System;

namespace Calvarex.ObdeNo.Common.Translations
{
	public class TranslationConverter : JsonCreationConverter<TranslationBase>
	{
		protected override TranslationBase Create(Type objectType, JObject jObject)
		{
			var actType = (string)jObject.Property("type");
			switch (actType)
			{
				case "ANALOG":
					return new AnalogTranslation();
				case "DIGITAL":
					return new DigitalTranslation();
				case "ARINC429":
					return new Arinc429Translation();
				case "ARINC717":
					return new Arinc717Translation();
				// Any other value, or a missing type, falls back to a plain TranslationBase
				// instead of null, so unknown types still produce an object.
				default:
					return new TranslationBase();
			}
		}
	}
}
