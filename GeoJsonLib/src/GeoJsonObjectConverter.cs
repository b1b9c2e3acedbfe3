/*
 * Reads GeoJSON into the GeoJsonObject class family, picking the subclass from the type string
 * with an exact, case-sensitive match. FeatureCollection and Feature build their members by
 * calling ToObject on the child tokens. The geometry branches copy coordinates at the array depth
 * their type needs. An unmatched type throws, and writing is left to the serializer's default
 * handling.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace GeoJsonLib
{
    public class GeoJsonObjectConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(GeoJsonObject);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject jsonObject = JObject.Load(reader);

            var jsonType = jsonObject["type"].ToString();

            // Comparison is case-sensitive here, unlike the palette holder converter, so
            // "featurecollection" falls through to the final throw.
            if (jsonType == "FeatureCollection")
            {
                FeatureCollection result = new FeatureCollection();

                List<Feature> features = new List<Feature>();

                var jsonFeatures = (JArray) jsonObject["features"];

                foreach (var jsonFeature in jsonFeatures)
                {
                    // Entries whose type is not exactly "Feature" are dropped without error; three
                    // entries with one "Point" yield two features.
                    if (jsonFeature["type"].ToString() == "Feature")
                    {
                        var feature = jsonFeature.ToObject<Feature>();

                        features.Add(feature);
                    }
                }

                result.features = features.ToArray();

                return result;
            }

            if (jsonType == "Feature")
            {
                Feature result = new Feature();

                var jsonGeometry = jsonObject["geometry"];
                var geometry = jsonGeometry.ToObject<GeometryObject>();

                result.geometry = geometry;
                // A JSON null yields null properties. An absent key gives a null token, and
                // calling ToObject on it throws.
                result.properties = jsonObject["properties"].ToObject<object>();
                // A missing id stays null, and any other token becomes its text, so a numeric id
                // of 42 becomes "42".
                result.id = jsonObject["id"] ==null ? null : jsonObject["id"].ToString();

                return result;
            }

            if (jsonType == "Point")
            {
                Point result = new Point();

                var jsonCoordinates = jsonObject["coordinates"];
                // A point is one position, for example [lon, lat], so one array level.
                var coordinates = jsonCoordinates.ToObject<double[]>();

                result.coordinates = coordinates;

                return result;
            }

            if (jsonType == "MultiPoint")
            {
                MultiPoint result = new MultiPoint();

                var jsonCoordinates = jsonObject["coordinates"];
                var coordinates = jsonCoordinates.ToObject<double[][]>();

                result.coordinates = coordinates;

                return result;
            }

            if (jsonType == "LineString")
            {
                LineString result = new LineString();

                var jsonCoordinates = jsonObject["coordinates"];
                var coordinates = jsonCoordinates.ToObject<double[][]>();

                result.coordinates = coordinates;

                return result;
            }


            if (jsonType == "MultiLineString")
            {
                MultiLineString result = new MultiLineString();

                var jsonCoordinates = jsonObject["coordinates"];
                var coordinates = jsonCoordinates.ToObject<double[][][]>();

                result.coordinates = coordinates;

                return result;
            }


            if (jsonType == "Polygon")
            {
                Polygon result = new Polygon();

                var jsonCoordinates = jsonObject["coordinates"];
                // Three levels: a list of rings, each a list of positions, each a coordinate
                // array.
                var coordinates = jsonCoordinates.ToObject<double[][][]>();

                result.coordinates = coordinates;

                return result;
            }

            if (jsonType == "MultiPolygon")
            {
                MultiPolygon result = new MultiPolygon();

                var jsonCoordinates = jsonObject["coordinates"];
                // Four levels: a list of polygons, each with the three levels of a Polygon.
                var coordinates = jsonCoordinates.ToObject<double[][][][]>();

                result.coordinates = coordinates;

                return result;
            }

            // Any other type, including GeometryCollection, throws.
            throw new NotImplementedException("Have not yet dealt with "+ jsonObject["type"].ToString());
        }

        public override bool CanWrite { get { return false; } }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }
    }
}
