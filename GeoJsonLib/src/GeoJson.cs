using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using Newtonsoft.Json.Serialization;

namespace GeoJsonLib
{
    /// <summary>
    /// https://tools.ietf.org/html/rfc7946 GeoJson specification
    /// https://json-schema.org/understanding-json-schema/index.html JSON format rules reference
    /// </summary>

    // References:
    // https://www.newtonsoft.com/jsonschema/help/html/T_Newtonsoft_Json_Schema_JsonSchema.htm


    /// <summary>
    /// A GeoJSON object is a fundamental concept that other elements extend
    /// </summary>
    [JsonConverter(typeof(GeoJsonObjectConverter))]
    public class GeoJsonObject
    {
        /// <summary>
        /// This string tells what type of geojson object this is
        /// The following values are standard
        ///     "FeatureCollection" (Feature)[] features
        /// If type is Feature the following values are standard
        ///     GeometryObject geometry
        ///     object properties - any legal Json object (including[]or primitive multi dimension arrays)
        ///     string id - id probably maps to a database link which is queryable but not necessary
        /// If type is a GeometryCollection the following values are standard
        ///     GeometryObject [] geometries
        /// If type is Point,LineString,MultiLineString: Polygon or MultiPolygon the following values are standard
        ///     double[] coordinates
        /// an unknown type would mean you could choose to parse or not.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string type; //mandatory

        /// <summary>
        /// Omitted from output when null, so objects without a bounding box write no bbox key.
        /// </summary>
        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public double[]  bbox; //optional

        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public CoordinateReferenceSystem crs; //optional ALWAYS SHOULD BE SRID=4326 which is the default anyway.
    }

    /// <summary>
    /// A Geometry is a specific type of GeoJSONObject
    /// </summary>
    public class GeometryObject : GeoJsonObject
    {
        /// <summary>
        /// Subclasses overwrite this type in their own constructors; "GeometryObject" remains only
        /// on a bare instance.
        /// </summary>
        public GeometryObject()
        {
            type = "GeometryObject";
        }
    }

    /// <summary>
    /// A point GeoJsonObject
    /// </summary>
    public class Point : GeometryObject
    {
        public Point() : base()
        {
            type = "Point";
        }

        [JsonProperty(Required = Required.Always)]
        public double[] coordinates;
    }

    /// <summary>
    /// A multipoint GeoJsonObject
    /// </summary>
    public class MultiPoint : GeometryObject
    {
        public MultiPoint() : base() { type = "MultiPoint"; }

        [JsonProperty(Required = Required.Always)]
        public double[][] coordinates;
    }

    /// <summary>
    /// A linestring GeoJsonObject
    /// </summary>
    public class LineString : GeometryObject
    {
        public LineString() : base() { type = "LineString"; }

        [JsonProperty(Required = Required.Always)]
        public double[][] coordinates;
    }

    /// <summary>
    /// A multilinestring GeoJsonObject
    /// </summary>
    public class MultiLineString : GeometryObject
    {
        public MultiLineString() : base() { type = "MultiLineString"; }

        [JsonProperty(Required = Required.Always)]
        public double[][][] coordinates;
    }

    /// <summary>
    /// A polygon GeoJsonObject
    /// </summary>
    public class Polygon : GeometryObject
    {
        public Polygon() : base() { type = "Polygon"; }

        [JsonProperty(Required = Required.Always)]
        public double[][][] coordinates;
    }

    /// <summary>
    /// A multipolygon GeoJsonObject
    /// </summary>
    public class MultiPolygon : GeometryObject
    {
        public MultiPolygon() : base() { type = "MultiPolygon"; }

        [JsonProperty(Required = Required.Always)]        
        public double[][][][] coordinates;
    }

    /// <summary>
    /// A geometry collection GeoJsonObject
    /// </summary>
    public class GeometryCollection : GeoJsonObject
    {
        public GeometryCollection() : base() { type = "GeometryCollection"; }

        [JsonProperty(Required = Required.Always)]
        public GeometryObject[] geometries;
    }

    /// <summary>
    /// A feature GeoJsonObject
    /// </summary>
    public class Feature : GeoJsonObject
    {
        public Feature() : base() { type = "Feature"; }

        [JsonProperty(Required = Required.Always)]
        public GeometryObject geometry;

        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public object properties; //can be null

        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string id; //should be able to ID a feature somehow and map it back to a database or web id
    }

    /// <summary>
    /// Feature collection GeoJsonObject
    /// </summary>
    public class FeatureCollection : GeoJsonObject
    {
        public FeatureCollection() : base() { type = "FeatureCollection"; }

        [JsonProperty(Required = Required.Always)]
        public Feature[] features;
    }

    /// <summary>
    /// Helpers that pull Polygon geometries out of a FeatureCollection; other geometry types are
    /// skipped.
    /// </summary>
    public class GeoJsonHelpers
    {
        /// <summary>
        /// Returns null with both out values null when filename is null or empty, unlike the empty
        /// list returned for a failed schema check.
        /// </summary>
        public static List<Polygon> LoadGeoJsonPolygons(string filename, out Newtonsoft.Json.Schema.JsonSchema jsonSchema, out IList<string> errorMessages)
        {
            if (string.IsNullOrEmpty(filename))
            {
                jsonSchema = null;
                errorMessages = null;

                return null;
            }

            string jsonString = File.ReadAllText(filename);

            return DeserializeGeoJsonPolygons(jsonString, out jsonSchema, out errorMessages);
        }

        public static List<Polygon> DeserializeGeoJsonPolygons(string jsonString, out Newtonsoft.Json.Schema.JsonSchema jsonSchema, out IList<string> errorMessages)
        {
            List<Polygon> polygonList = new List<Polygon>();

            JObject jsonObject = JObject.Parse(jsonString);

            // If the collection fails its schema, an empty list comes back and the out values
            // describe that failure.
            if (JsonHelpers.IsValidSchema(jsonObject, typeof(FeatureCollection), out jsonSchema, out errorMessages))
            {
                // Dynamic access lets each feature's geometry be read without going through
                // GeoJsonObjectConverter.
                dynamic result = jsonObject.ToObject<object>();

                foreach (var feature in result.features)
                {
                    // Compared in lower case, so "Polygon" and "polygon" both pass.
                    if (feature.geometry.type.ToString().ToLowerInvariant() == "polygon")
                    {
                        string geometryJsonString = feature.geometry.ToString();
                        // The geometry is parsed again on its own so it can be checked against the
                        // Polygon schema before conversion.
                        jsonObject = JObject.Parse(geometryJsonString);

                        // Polygons that fail their own schema are dropped silently; the out values
                        // then reflect the last polygon checked.
                        if (JsonHelpers.IsValidSchema(jsonObject, typeof(Polygon), out jsonSchema, out errorMessages))
                        {
                            Polygon polygon = jsonObject.ToObject<Polygon>();

                            polygonList.Add(polygon);
                        }
                    }
                }
            }

            return polygonList;
        }

        /// <summary>
        /// Takes an already deserialized collection and makes no schema check; a null features
        /// array throws.
        /// </summary>
        public static List<Polygon> DeserializeGeoJsonPolygons(FeatureCollection featureCollection)
        {
            List<Polygon> polygonList = new List<Polygon>();

            foreach (Feature feature in featureCollection.features)
                if (feature.geometry is Polygon)
                {
                    polygonList.Add(feature.geometry as Polygon);
                }

            return polygonList;
        }
    }
}
