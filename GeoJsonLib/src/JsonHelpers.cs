/*
 * Models the GeoJSON crs member and holds the shared schema check used by both the palette loader
 * and the GeoJSON loaders. Each CRS subclass declares its own properties field typed to
 * NamedProperty or LinkedProperty, which hides the base object field. IsValidSchema builds a
 * Json.NET schema from a .NET type and validates a JObject against it under a lock.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using Newtonsoft.Json.Serialization;

namespace GeoJsonLib
{
    public enum CoordinateReferenceSystemTypes
    {
        name,
        link,
    }

    /// <summary>
    /// Coordinate reference system type.
    /// </summary>
    public class CoordinateReferenceSystem
    {
        [JsonProperty(Required = Required.Always)]
        public string type;

        [JsonProperty(Required = Required.Always)]
        public object properties;
    }

    public class NamedCoordinateReferenceSystem : CoordinateReferenceSystem
    {
        public NamedCoordinateReferenceSystem() : base()
        {
        }

        [JsonProperty(Required = Required.Always)]
        public NamedProperty properties;
    }

    public class LinkedCoordinateReferenceSystem : CoordinateReferenceSystem
    {
        public LinkedCoordinateReferenceSystem() : base()
        {
        }

        [JsonProperty(Required = Required.Always)]
        public LinkedProperty properties;
    }

    public class NamedProperty
    {
        [JsonProperty(Required = Required.Always)]
        public string name;
    }

    public class LinkedProperty
    {
        [JsonProperty(Required = Required.Always)]
        public string href;

        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string type;
    }

    public class JsonHelpers
    {
        /// <summary>
        /// One generator instance is shared by every call, which is why calls go through
        /// ISVALIDSCHEMALOCK.
        /// </summary>
        static readonly JsonSchemaGenerator _jsonSchemaGenerator = new JsonSchemaGenerator();
        static readonly object ISVALIDSCHEMALOCK = new object();

        public static bool IsValidSchema(JObject jObject, Type schemaType, out JsonSchema jsonSchema, out IList<string> errorMessages)
        {
            // All validations run one at a time across threads, including schema generation.
            lock (ISVALIDSCHEMALOCK)
            {
                {
                    // The schema is generated afresh on each call from the type's members and
                    // JsonProperty attributes, so Required.Always members become required
                    // properties.
                    jsonSchema = _jsonSchemaGenerator.Generate(schemaType);
                    // Fills errorMessages with each validation error; the list is empty when the
                    // result is true.
                    return jObject.IsValid(jsonSchema, out errorMessages);
                }
            }
        }
    }
}
