/*
 * Checks the coordinate and unit helpers against fixed reference values: UTM to and from
 * latitude/longitude, Vincenty distance, bearing and destination, length units and several DMS
 * string formats. Points carry longitude in X and latitude in Y, and UTM results carry easting in
 * X and northing in Y.
 */
using System.Windows;
using CommonLib.HelperCode;
using Xunit;

namespace GradeDesign.Tests.CommonLib
{
    public class CoordsAndUnitsTests
    {
        [Fact]
        public void UtmAndLatLonConvertBothWaysForAKnownPoint()
        {
            // Sydney, -33.8688, 151.2093: WGS 84 / UTM 56S 334368.634 E, 6250948.345 N.
            var utm = CoordsConvert.ConvertLlToUtm(-33.8688, 151.2093, 56, "S");
            Assert.Equal(334368.634, utm.X, 0.01);
            Assert.Equal(6250948.345, utm.Y, 0.01);

            var ll = CoordsConvert.ConvertUtmToLl(utm, 56, "S");
            Assert.Equal(151.2093, ll.X, 7);
            Assert.Equal(-33.8688, ll.Y, 7);
        }

        [Fact]
        public void VincentyMatchesTheFlindersPeakToBuninyongGeodesic()
        {
            // Each coordinate is built as d + m/60 + s/3600 decimal degrees, with the southern
            // latitude negated.
            var flindersPeak = new Point(144 + 25 / 60.0 + 29.5244 / 3600, -(37 + 57 / 60.0 + 3.7203 / 3600));
            var buninyong = new Point(143 + 55 / 60.0 + 35.3839 / 3600, -(37 + 39 / 60.0 + 10.1561 / 3600));

            var distance = SphericalCoordCalcs.VincentyDistance(flindersPeak, buninyong, out double bearing);
            Assert.Equal(54972.271, distance, 0.001);
            Assert.Equal(306 + 52 / 60.0 + 5.37 / 3600, bearing, 4);

            var there = SphericalCoordCalcs.VincentyDestination(flindersPeak, bearing, distance);
            Assert.Equal(buninyong.X, there.X, 8);
            Assert.Equal(buninyong.Y, there.Y, 8);
        }

        [Fact]
        public void LengthsConvertBetweenUnitsAndDegreesParse()
        {
            // A foot is 0.3048 m, so 10 m gives 10 / 0.3048 ≈ 32.808 ft, and 10 ft gives 3.048 m.
            Assert.Equal(10 / 0.3048, Units.Meters2(LengthTypes.Feet, 10), 9);
            Assert.Equal(3.048, Units.AnyLengthUnits2Meters(LengthTypes.Feet, 10), 9);
            Assert.Equal(0.25, Units.AnyLengthUnits2Meters(LengthTypes.Centimeters, 25), 9);
            Assert.Equal("ft", Units.LengthUnitAbbreviation(LengthTypes.Feet));

            Assert.Equal(-(40 + 26 / 60.0 + 46 / 3600.0), (double)UnitConversions.DMS2DD("40 26 46 S"), 9);
            // The degrees-and-minutes form keeps the minutes in the last two integer digits:
            // 8322.5 is 83° 22.5', or 83.375, negated by W.
            Assert.Equal(-83.375, (double)UnitConversions.DM2DD("8322.5", "W"), 9);
        }

        [Fact]
        public void ClearingTheFixedZoneReturnsToEachPointsOwnZone()
        {
            double expectedNorthing = 0, expectedEasting = 0, northing = 0, easting = 0;
            string expectedZone = null, zone = null;
            new CoordsConvert().ILatLon2UTM(-33.8688, 151.2093, ref expectedNorthing, ref expectedEasting, ref expectedZone);

            var convert = new CoordsConvert { UTMZone = 55 };
            // Setting -1 after a fixed zone of 55 must give the same zone, easting and northing as
            // a converter that never had one.
            convert.UTMZone = -1;
            convert.ILatLon2UTM(-33.8688, 151.2093, ref northing, ref easting, ref zone);

            Assert.Equal(expectedZone, zone);
            Assert.Equal(expectedEasting, easting, 6);
            Assert.Equal(expectedNorthing, northing, 6);
        }

        [Fact]
        public void ColonSeparatedDmsWithNegativeDegreesAddsMinutesAwayFromZero()
        {
            // -40:30:00 must give -40.5, not -39.5.
            Assert.Equal(-40.5, UnitConversions.ColonSeparatedDMS2DD("-40:30:00"), 9);
        }

        [Fact]
        public void TopconDmsJustSouthOfTheEquatorKeepsItsSign()
        {
            // With zero degrees, only the leading minus can carry the sign of 0° 30' 45".
            Assert.Equal(-(30 / 60.0 + 45 / 3600.0), UnitConversions.TopconDMS2DD("-0.3045"), 9);
        }
    }
}
