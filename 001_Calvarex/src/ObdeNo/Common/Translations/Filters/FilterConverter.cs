/*
 * Chooses the filter class to build from the "filter_type" property of a JSON object. GPS_DROPOUT
 * and GPS_SMOOTHING map to their definitions, and any other value returns null, unlike
 * PortConverter, which falls back to a default.
 */
using Calvarex.ObdeNo.Common.Output;
using Calvarex.ObdeNo.Common.Translations.Ports;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Calvarex.ObdeNo.Common.Translations.Filters
{
    class FilterConverter : JsonCreationConverter<FilterDefinition>
    {
        protected override FilterDefinition Create(Type objectType, JObject jObject)
        {
            
            switch ((string)jObject.Property("filter_type"))
            {
                case "GPS_DROPOUT":
                    return new GpsDropoutFilterDefinition();
                case "GPS_SMOOTHING":
                    return new GpsPositionFilterDefinition();
                default:
                    return null;
        }
        }
    }
}
