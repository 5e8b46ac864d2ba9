using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Calvarex.ObdeNo.Common.Output
{
    /// <summary>
    /// Base for converters that pick the concrete type from the loaded JSON before filling its
    /// properties; read only.
    /// </summary>
    public abstract class JsonCreationConverter<T> : JsonConverter
    {
        /// <summary>
        /// Sublclasses must implement factory, which creates class of type
        /// thwt was requested by JSON parser.
        /// </summary>
        /// <param name="objectType"></param>
        /// <returns></returns>
        protected abstract T Create(Type objectType, JObject jObject);

        /// <summary>
        /// Tells we can convert Type T or it's derivatives.
        /// </summary>
        /// <param name="objectType"></param>
        /// <returns></returns>
        public override bool CanConvert(Type objectType)
        {
            return typeof(T).IsAssignableFrom(objectType);
        }

        /// <summary>
        /// The whole object is buffered into a JObject so Create can inspect fields before the
        /// serializer populates the instance.
        /// </summary>
        public override object ReadJson(JsonReader reader,
                                        Type objectType,
                                        object existingValue,
                                        JsonSerializer serializer)
        {
            // Load JObject from stream
            JObject jObject = JObject.Load(reader);
            // Create target object based on JObject

            T target = Create(objectType, jObject);

            // Populate the object properties
            serializer.Populate(jObject.CreateReader(), target);
            return target;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Writing is unsupported; serializing a type bound to this converter throws.
            throw new NotImplementedException();
        }
    }
}
