/*
 * Describes colour palettes read from JSON and loads them after checking them against schemas
 * built from the palette classes. A palette is either discrete, with colour classes over numeric
 * ranges, or continuous, with a list of colour strings. Both kinds share name, description and a
 * type string that their constructors set from ColorPaletteType. ColorPaletteHelpers turns a file
 * or a string into a JObject and returns whichever palette class the object validates against, or
 * null. ColorPaletteHolder wraps a palette given either as a link or inline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using Newtonsoft.Json.Serialization;

namespace GeoJsonLib
{
    /// <summary>
    /// Interface to implement for base classes
    /// </summary>
    public interface IColorPalette
    {
        string description { get; set; }
        string name { get; set; }

        [JsonProperty(Required = Required.Always)]
        string type { get; set; }
    }

    public class ColorPalette : IColorPalette
    {
        public ColorPalette()
        {
            // Gives palettes built in code a non-null name; when reading JSON, the required name
            // in the input overwrites it.
            this.name = "Default palette name";
        }

        [JsonProperty(Required= Required.Always)]
        public string name { get; set; }


        /// <summary>
        /// May be absent from the input, and is left out of the output while null.
        /// </summary>
        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string description { get; set; }


        [JsonProperty(Required = Required.Always)]
        public string type { get; set; }
    }

    public enum ColorPaletteType
    {
        Discrete,
        Continuous,
    }

    public class DiscreteColorPalette : ColorPalette
    {
        public DiscreteColorPalette()
        {
            // Stores the enum name, "Discrete". Type is a plain string in the schema, so the
            // colors shape is what tells the two palette kinds apart.
            this.type = GeoJsonLib.ColorPaletteType.Discrete.ToString();
        }

        [JsonProperty(Required = Required.Always)]
        public ColorClass[] colors { get; set; }

    }

    public class ColorClass
    {
        /// <summary>
        /// Both range and color must be present for every entry in a discrete palette's colors.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public Range range { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string color { get; set; }
    }

    public enum RangeType
    {
        Inclusive,
        InclusiveMin,
        InclusiveMax,
        Exclusive,
        Included,
        Excluded,
        IncludedExcluded,
        ExcludedIncluded,
    }

    public enum BoundsType
    {
        /// <summary>
        /// Bounds are to be included
        /// </summary>
        Inclusive,

        /// <summary>
        /// Bouns are to be excluded
        /// </summary>
        Exclusive,
    }

    /// <summary>
    /// The type here is a free string rather than RangeType or BoundsType, and it carries no
    /// Required attribute.
    /// </summary>
    public class Range
    {
        public string type { get; set; }

        public double min { get; set; }

        public double max { get; set; }
    }

    public class ContinuousColorPalette : ColorPalette
    {
        public ContinuousColorPalette()
        {
            this.type = GeoJsonLib.ColorPaletteType.Continuous.ToString();
        }

        [JsonProperty(Required = Required.Always)]
        public string[] colors { get; set; }

        /// <summary>
        /// Takes the bool default, false, when the input omits it.
        /// </summary>
        public bool inverted { get; set; }

        public string projection { get; set; }
    }

    public enum FileHolderType
    {
        Link, Inline,
    }

    /// <summary>
    /// The attribute routes reading through ColorPaletteHolderConverter, which decides what kind of
    /// object src holds.
    /// </summary>
    [JsonConverter(typeof(ColorPaletteHolderConverter))]
    public class ColorPaletteHolder
    {
        [JsonProperty(Required = Required.Always)]
        public string type { get; set; }

        [JsonProperty(Required = Required.Always)]
        public object src { get; set; }
    }


    public class ColorPaletteHelpers
    {
        /// <summary>
        /// An empty or null filename returns null with both outputs null. Otherwise
        /// File.ReadAllText throws if the file cannot be read.
        /// </summary>
        public static IColorPalette LoadPalette(string filename, out JsonSchema jsonSchema, out IList<string> errorMessages)
        {
            if (string.IsNullOrEmpty(filename))
            {
                jsonSchema = null;
                errorMessages = null;

                return null;
            }

            string jsonString = File.ReadAllText(filename);

            return DeserializePalette(jsonString, out jsonSchema, out errorMessages);
        }

        public static IColorPalette DeserializePalette(string jsonString, out JsonSchema jsonSchema, out IList<string> errorMessages)
        {
            // Malformed JSON, or JSON whose root is not an object, throws here before any schema
            // check.
            JObject jsonJObject = JObject.Parse(jsonString);

            return DeserializePalette(jsonJObject, out jsonSchema, out errorMessages);
        }

        public static IColorPalette DeserializePalette(JObject jsonJObject, out JsonSchema jsonSchema, out IList<string> errorMessages)
        {
            // we could refine this to check if we had a continuous color palette or a discrete one
            // and only check whether that json would be valid, but it is safer to also check this is
            // not valid to use the other schema.

            if (JsonHelpers.IsValidSchema(jsonJObject, typeof(ContinuousColorPalette), out jsonSchema, out errorMessages))
            {
                // The continuous schema is tried first. ToObject runs the constructor and then
                // copies the type from the JSON, so the stored type is the input's own string.
                return jsonJObject.ToObject<ContinuousColorPalette>();
            }

            // This second check overwrites jsonSchema and errorMessages. So on a null return they
            // describe the failure against the discrete schema only.
            if (JsonHelpers.IsValidSchema(jsonJObject, typeof(DiscreteColorPalette), out jsonSchema, out errorMessages))
            {
                return jsonJObject.ToObject<DiscreteColorPalette>();
            }

            return null;
        }
    }
}
