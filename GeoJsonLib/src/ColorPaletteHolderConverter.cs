/*
 * A read-only Json.NET converter for ColorPaletteHolder. It compares the type with Link and
 * Inline, ignoring case. A link keeps src as text, and an inline src is parsed into a palette
 * through ColorPaletteHelpers. CanWrite is false, so writing goes through the serializer's default
 * handling.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GeoJsonLib
{
    public class ColorPaletteHolderConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(ColorPaletteHolder);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject fileHolderJObject = JObject.Load(reader);

            // A missing type key gives a null token, and calling ToString on it throws a
            // NullReferenceException.
            var fileHolderObject = new ColorPaletteHolder { type = fileHolderJObject["type"].ToString() };
            // Both sides are lowered, so "LINK", "link" and "Link" all match.
            if (fileHolderObject.type.ToLowerInvariant() == FileHolderType.Link.ToString().ToLowerInvariant())
            {
                fileHolderObject.src = fileHolderJObject["src"].ToString();
            }
            else if (fileHolderObject.type.ToLowerInvariant() == FileHolderType.Inline.ToString().ToLowerInvariant())
            {
                // ToString gives JSON text for an object token and the raw value for a string
                // token, so src works either way.
                fileHolderObject.src = ColorPaletteHelpers.DeserializePalette(fileHolderJObject["src"].ToString(), out var jsonSchema, out var errorMessages);

                // On success the final schema check yields no messages. The list is therefore
                // non-empty only when neither schema matched and src was set to null.
                if (errorMessages.Count > 0)
                {
                    throw new Exception("Error deserializing the inline color palette. " +
                        string.Join(";", errorMessages.ToArray()),
                        new Exception("Expected Schema: " + jsonSchema?.ToString()));
                }
            }
            else
            {
                throw new Exception($"Could not make any sense of the palette type '{fileHolderObject.type}'");
            }

            return fileHolderObject;
        }

        public override bool CanWrite { get { return false; } }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }
    }
}
