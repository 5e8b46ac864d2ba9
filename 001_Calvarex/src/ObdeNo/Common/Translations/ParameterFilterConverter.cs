/*
 * Chooses the concrete filter class from the JSON "parameter_filter_type" value.
 */
using Calvarex.ObdeNo.Common.Output;
using Calvarex.ObdeNo.Common.Translations.Filters;
using Newtonsoft.Json.Linq;
using System;

namespace Calvarex.ObdeNo.Common.Translations
{
	public class ParameterFilterConverter : JsonCreationConverter<ParameterFilterDefinition>
	{
		protected override ParameterFilterDefinition Create(Type objectType, JObject jObject)
		{
			var actType = (string)jObject.Property("parameter_filter_type");
			// "IIR_Filter" gives IIRFilterDefinition and "MEDIAN" gives MedianFilterDefinition;
			// any other value, or a missing property, gives null.
			switch (actType)
			{
				case IIRFilterDefinition.FILTER_TYPE:
					return new IIRFilterDefinition();
				case "MEDIAN":
					return new MedianFilterDefinition();
				default:
					return null;
			}
		}
	}
}
