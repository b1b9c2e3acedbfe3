/*
 * Newtonsoft.Json helpers: validating a JObject against a schema generated from a .NET type,
 * deserializing a stream into T, and wrapping JSON for JSONP.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using System;
using System.Collections.Generic;
using System.IO;

namespace CommonLib.HelperCode.IO
{
    public static class JsonHelpers
    {
        static readonly JsonSchemaGenerator _jsonSchemaGenerator = new JsonSchemaGenerator();
        static readonly object ISVALIDSCHEMALOCK = new object();
        public static bool IsValidSchema(JObject jObject, Type schemaType, out JsonSchema jsonSchema, out IList<string> errorMessages)
        {
            // The generator is one shared static instance, so calls run one at a time under the
            // lock. The schema is regenerated on every call.
            lock (ISVALIDSCHEMALOCK)
            {
                jsonSchema = _jsonSchemaGenerator.Generate(schemaType);
                return jObject.IsValid(jsonSchema, out errorMessages);
            }
        }

        public static T CreateFromJsonStream<T>(this Stream stream)
        {
            // Disposing the StreamReader also closes the caller's stream.
            using (var sr = new StreamReader(stream))
            {
                var serializer = new JsonSerializer();
                return (T)serializer.Deserialize(sr, typeof(T));
            }
        }
        public static T DeserializeJsonStream<T>(this Stream stream)
        {
            using (var sr = new StreamReader(stream))
            {
                var serializer = new JsonSerializer();
                return (T)serializer.Deserialize(sr, typeof(T));
            }
        }

        public static string JsonpWrap(string json, string wrapName)
        {
            // The name is trimmed. Null, empty or whitespace leaves the JSON unchanged; otherwise
            // "cb" gives "cb(json);".
            if (!string.IsNullOrEmpty(wrapName)) wrapName = wrapName.Trim();
            return !string.IsNullOrEmpty(wrapName) ? wrapName + "(" + json + ");" : json;
        }

    }
}
