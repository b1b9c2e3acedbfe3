/*
 * Defines the object model of the JSON grid format and the converter that reads it. JsonGrid holds
 * a format tag, version, metadata and one layer; a layer carries a footprint, an optional cell
 * mask and either numeric values or indexed values. Layer, palette and CRS are declared through
 * base types, so JsonGridConverter.ReadJson reads the raw object and rebuilds each from its type
 * string. Writing falls back to Json.NET's default handling because the converter declines to
 * write.
 */
using GeoJsonLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace JsonGridLib.Structures;

[JsonConverter(typeof(JsonGridConverter))]
public class JsonGrid
{
    [JsonProperty(Required = Required.Always)]
    public string Format { get; set; }
    /// <summary>
    /// When Json.NET writes these properties itself, Required.Always makes a null value an error;
    /// ReadJson fills them by hand.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public double Version { get; set; }
    [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
    public object MetaData { get; set; }
    [JsonProperty(Required = Required.Always)]
    public IJsonGridLayer Layer { get; set; }

    /// <summary>
    /// The defaults are the same format tag and version JsonGridWrite sets.
    /// </summary>
    public JsonGrid()
    {
        Format = "VeltaNo JSON Grid";
        Version = 1.0;
    }
}

public class JsonGridConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(JsonGrid);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        if (reader == null)
            throw new ArgumentNullException("reader");
        if (serializer == null)
            throw new ArgumentNullException("serializer");

        var jObj = JObject.Load(reader);

        // Format, Version and Layer are indexed directly, so a missing one surfaces as a null
        // dereference rather than a clear message. Version is cast to int, so a whole number is
        // expected.
        var json = new JsonGrid()
        {
            Format = jObj["Format"].ToString(),
            Version = (int)jObj["Version"],
            MetaData = jObj["MetaData"] == null ? null : jObj["MetaData"].ToObject(typeof(object))
        };


        // Layer types are compared case-insensitively; a Type that is neither Value nor Index
        // leaves Layer unset.
        if (jObj["Layer"]["Type"].ToString().ToLowerInvariant() == JsonGridLayerTypes.Value.ToString().ToLowerInvariant())
        {
            json.Layer = jObj["Layer"].ToObject<JsonGridValueLayer>(serializer);

            // The palette is read again as the concrete class named by its "type" string, so
            // JsonGridRead can test for ContinuousColorPalette or DiscreteColorPalette.
            if (jObj["Layer"]["Colors"] != null)
            {
                var colorType = jObj["Layer"]["Colors"]["type"];

                if (colorType.ToString().ToLowerInvariant() == GeoJsonLib.ColorPaletteType.Continuous.ToString().ToLowerInvariant())
                {
                    ((JsonGridValueLayer)json.Layer).Colors = jObj["Layer"]["Colors"].ToObject<ContinuousColorPalette>(serializer);
                }
                else if (colorType.ToString().ToLowerInvariant() == GeoJsonLib.ColorPaletteType.Discrete.ToString().ToLowerInvariant())
                {
                    ((JsonGridValueLayer)json.Layer).Colors = jObj["Layer"]["Colors"].ToObject<DiscreteColorPalette>(serializer);
                }
                else
                {
                    throw new Exception("There was a problem reading the color palette type.");
                }
            }
        }
        else if (jObj["Layer"]["Type"].ToString().ToLowerInvariant() == JsonGridLayerTypes.Index.ToString().ToLowerInvariant())
        {
            json.Layer = jObj["Layer"].ToObject<JsonGridIndexLayer>(serializer);
        }
        
        
        // The CRS is likewise rebuilt from its "type" string, so callers can tell named from
        // linked systems; any other type throws.
        if (jObj["Layer"]["Footprint"]["CRS"]["type"].ToString().ToLowerInvariant() == CoordinateReferenceSystemTypes.name.ToString().ToLowerInvariant())
        {
            json.Layer.Footprint.CRS = jObj["Layer"]["Footprint"]["CRS"].ToObject<NamedCoordinateReferenceSystem>(serializer);
        }
        else if (jObj["Layer"]["Footprint"]["CRS"]["type"].ToString().ToLowerInvariant() == CoordinateReferenceSystemTypes.link.ToString().ToLowerInvariant())
        {
            json.Layer.Footprint.CRS = jObj["Layer"]["Footprint"]["CRS"].ToObject<LinkedCoordinateReferenceSystem>(serializer);
        }
        else
        {
            throw new Exception("Incorrect CRS fount when atetmpting to deserialize " + jObj["Layer"]["Footprint"]["CRS"].ToString());
        }

        return json;
    }

    /// <summary>
    /// Returning false makes Json.NET skip WriteJson and serialize JsonGrid with its default
    /// contract.
    /// </summary>
    public override bool CanWrite
    {
        get { return false; }
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        throw new NotImplementedException();
    }
}

public class JsonGridFootprint
{
    [JsonProperty(Required = Required.Always)]
    public int ColumnCount { get; set; }
    [JsonProperty(Required = Required.Always)]
    public int RowCount { get; set; }
    /// <summary>
    /// One size serves both axes; JsonGridRead multiplies it by the column count for width and by
    /// the row count for height.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public double CellSize { get; set; }
    [JsonProperty(Required = Required.Always)]
    public double[] Origin { get; set; }
    [JsonProperty(Required = Required.Always)]
    public CoordinateReferenceSystem CRS { get; set; }
}

public abstract class JsonGridLayer : IJsonGridLayer
{
    [JsonProperty(Required = Required.Always)]
    public string Type { get; set; }
    [JsonProperty(Required = Required.Always)]
    public JsonGridFootprint Footprint { get; set; }
    /// <summary>
    /// One '0' or '1' per cell, row by row with columns inner; when present, Values holds only the
    /// cells marked with anything but '0'.
    /// </summary>
    [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
    public string Mask { get; set; }
}

public class JsonGridValueLayer : JsonGridLayer
{
    public JsonGridValueLayer()
    {
        // The type string set here is what ReadJson compares case-insensitively to choose the
        // layer class.
        Type = JsonGridLayerTypes.Value.ToString();
    }
    [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
    public string Name { get; set; }
    [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
    public string DataType { get; set; }
    [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
    public string Units { get; set; }
    [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
    public double NullValue { get; set; }
    [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
    public ColorPalette Colors { get; set; }
    /// <summary>
    /// Either one entry per cell, with empty cells shown by NaN or NullValue, or only the non-null
    /// cells when Mask is set.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public double[] Values { get; set; }
}

/// <summary>
/// Parsed by the converter, but JsonGridRead.Parse accepts only value layers and throws
/// NotImplementedException for this one.
/// </summary>
public class JsonGridIndexLayer : JsonGridLayer
{
    public JsonGridIndexLayer()
    {
        Type = JsonGridLayerTypes.Index.ToString();
    }
    [JsonProperty(Required = Required.Always)]
    public string Values { get; set; }
    [JsonProperty(Required = Required.Always)]
    public JsonGridIndex[] Index { get; set; }
}

public class JsonGridIndex
{
    [JsonProperty(Required = Required.Always)]
    public string Name { get; set; }
    [JsonProperty(Required = Required.Always)]
    public JsonGridIndexEntry[] Index { get; set; }
    [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
    public string DataType { get; set; }
    [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
    public string Units { get; set; }
}

public class JsonGridIndexEntry
{
    [JsonProperty(Required = Required.Always)]
    public int Key { get; set; }
    [JsonProperty(Required = Required.Always)]
    public string Val { get; set; }
    [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
    public string Color { get; set; }
}

public interface IJsonGridLayer
{
    string Type { get; set; }
    JsonGridFootprint Footprint { get; set; }
    string Mask { get; set; }
}

public enum JsonGridDataTypes
{
    /// <summary>
    /// The @ prefix lets keywords serve as names, so these serialize as "bool", "float" and so on;
    /// JsonGridRead matches them case-insensitively.
    /// </summary>
    @bool,
    @sbyte,
    @byte,
    int16,
    uint16,
    int32,
    uint32,
    int64,
    uint64,
    @float,
    @double,
    /// <summary>
    /// Stands for RasterDataTypes.ARGBByte in both directions.
    /// </summary>
    ARGB
}

/// <summary>
/// How a continuous palette spreads its colours over the values (the "projection" string).
/// </summary>
public enum ColorInterpolationScheme
{
    /// <summary>
    /// JsonGridWrite always writes this value into a continuous palette.
    /// </summary>
    None
}

/// <summary>
/// Compared case-insensitively against the layer's Type string when reading.
/// </summary>
public enum JsonGridLayerTypes
{
    Value,
    Index
}
