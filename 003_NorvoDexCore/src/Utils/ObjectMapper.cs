using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;

namespace NorvoDex.Core.Utils
{
    /// <summary>
    /// Provides methods for serializing and deserializing objects to and from JSON,
    /// using a shared contract resolver for camelCase formatting, omitting null fields,
    /// and serializing enum values as strings.
    /// </summary>
    /// <remarks>Use <see cref="Serialize"/> to convert objects to JSON,
    /// <see cref="Deserialize{T}"/> to read a single object from a JSON
    /// string, and <see cref="DeserializeList{T}"/> to read a list of objects from a
    /// JSON array.</remarks>
    public static class ObjectMapper
    {
        /// <summary>
        /// One shared settings object keeps camelCase names, omitted nulls and string enums the
        /// same on write and read.
        /// </summary>
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new StringEnumConverter() }
        };

        /// <summary>
        /// Serializes the specified object to a JSON string.
        /// </summary>
        /// <param name="value">The object to serialize.</param>
        /// <param name="indented">
        /// If <c>true</c>, the JSON output will be indented for readability;
        /// otherwise, it will be formatted according to the default serializer settings.
        /// </param>
        /// <returns>
        /// A JSON representation of the specified object.
        /// </returns>
        public static string Serialize(object value, bool indented = false)
        {
            // When not indented, it uses the shared settings' own Formatting, which is left at its
            // default here.
            Newtonsoft.Json.Formatting formatting = indented ? Newtonsoft.Json.Formatting.Indented : _settings.Formatting;
            return JsonConvert.SerializeObject(value, formatting, _settings);
        }

        /// <summary>
        /// Deserializes the JSON string to an object of type <typeparamref name="T"/>.
        /// </summary>
        /// <typeparam name="T">The type of object to deserialize.</typeparam>
        /// <param name="json">The JSON string to deserialize.</param>
        /// <returns>An object of type <typeparamref name="T"/>.</returns>
        public static T Deserialize<T>(string json)
        {
            // Enums are read from their names by the string converter; numbers are also accepted
            // by default.
            return JsonConvert.DeserializeObject<T>(json, _settings);
        }


        /// <summary>
        /// Deserializes the specified JSON string into a list of objects of type <typeparamref name="T"/>.
        /// </summary>
        /// <remarks>This method uses Newtonsoft.Json for deserialization. Ensure that the JSON string is
        /// properly formatted as an array of objects corresponding to type <typeparamref name="T"/>.</remarks>
        /// <typeparam name="T">The type of objects to deserialize the JSON string into.</typeparam>
        /// <param name="json">A JSON string representing an array of objects of type <typeparamref name="T"/>.</param>
        /// <returns>A list of objects of type <typeparamref name="T"/> deserialized from the specified JSON string. Returns an
        /// empty list if the JSON string represents an empty array.</returns>
        public static List<T> DeserializeList<T>(string json)
        {
            // A JSON "null" string gives a null result rather than an empty list.
            return JsonConvert.DeserializeObject<List<T>>(json, _settings);
        }

    }
}
