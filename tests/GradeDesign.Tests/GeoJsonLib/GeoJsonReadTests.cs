/*
 * Checks that DeserializeGeoJsonPolygons keeps only the polygon geometries of a feature collection
 * that also holds a point.
 */
using GeoJsonLib;
using Xunit;

namespace GradeDesign.Tests.GeoJsonLib
{
    public class GeoJsonReadTests
    {
        /// <summary>
        /// The ring closes by repeating its first position, which gives four positions, each
        /// written as [longitude, latitude].
        /// </summary>
        private const string Collection = @"{ ""type"": ""FeatureCollection"", ""features"": [
            { ""type"": ""Feature"", ""properties"": {}, ""geometry"": { ""type"": ""Polygon"",
              ""coordinates"": [[[150.0, -27.0], [150.01, -27.0], [150.01, -27.01], [150.0, -27.0]]] } },
            { ""type"": ""Feature"", ""properties"": {}, ""geometry"": { ""type"": ""Point"", ""coordinates"": [150.0, -27.0] } } ] }";

        [Fact]
        public void PolygonsOfAFeatureCollectionAreRead()
        {
            var polygons = GeoJsonHelpers.DeserializeGeoJsonPolygons(Collection, out _, out var errors);

            Assert.Single(polygons);
            // Index 0 is the polygon's outer ring.
            Assert.Equal(4, polygons[0].coordinates[0].Length);
            Assert.Equal(150.01, polygons[0].coordinates[0][1][0]);
            Assert.Equal(-27.01, polygons[0].coordinates[0][2][1]);
        }
    }
}
