/*
 * Chooses the port class to build from the "port_type" property of a JSON object: AERODYNE_DAU and
 * AKV_ETM1000 map to their definitions, and every other value maps to DefaultPortDefinition, so it
 * never returns null.
 */
using System;
using Calvarex.ObdeNo.Common.Output;
using Calvarex.ObdeNo.Common.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Calvarex.ObdeNo.Common.Translations.Ports
{
    class PortConverter : JsonCreationConverter<PortDefinition>
    {
        protected override PortDefinition Create(Type objectType, JObject jObject)
        {

            switch ((string)jObject.Property("port_type"))
            {
                case "AERODYNE_DAU":
                    return new AerodyneDefinition();
                case "AKV_ETM1000":
                    return new ETM1000Definition();
                default:
                    return new DefaultPortDefinition();
            }
        }
    }
}
