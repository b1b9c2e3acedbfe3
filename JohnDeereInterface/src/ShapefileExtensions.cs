/*
 * Turns the comma-separated text of a ShapefileResult into projected points with elevations. The
 * first line is a header, and each data row is read as two coordinates followed by an elevation.
 * GetUtmZoneFromElevationData takes a zone and hemisphere from the first data row.
 * GetElevationData then uses one zone and hemisphere for every row and yields points lazily,
 * skipping rows that IsNumeric rejects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommonLib.HelperCode;
using static CommonLib.HelperCode.CoordsConvert;
using System.Windows;
using static CommonLib.HelperCode.DoubleExtensions;
using static System.StringSplitOptions;

namespace JohnDeereInterface
{
    public static class ShapefileExtensions
    {
        /// <summary>
        /// Takes the zone and hemisphere from the first data row only, which assumes every point
        /// lies in the same zone.
        /// </summary>
        public static (int, string) GetUtmZoneFromElevationData(this ShapefileResult shapefile)
        {
            // The first line is the header, so at least two lines are needed.
            var lines = shapefile.CSV.Split(new[] { '\n' }, RemoveEmptyEntries);
            if (lines.Length < 2)
            {
                throw new FormatException("No data in the given file");
            }
            var row = lines[1].Split(',');

            // The hemisphere comes from the sign of the second field, so a value of exactly 0
            // gives "N". The zone comes from GetUtmZone applied to the first two fields.
            return (
                GetUtmZone(new Point(
                    double.Parse(row[0], CultureInfo.InvariantCulture),
                    double.Parse(row[1], CultureInfo.InvariantCulture)
                    )),
                double.Parse(row[1], CultureInfo.InvariantCulture) >= 0 ? "N" : "S");
        }

        public static IEnumerable<XYZPoint> GetElevationData(this ShapefileResult shapefileResult, int utmZone, string utmNS)
        {
            // Only the first unit entry is read, and it is read before the empty check, so Units
            // must be non-empty even when the CSV has no rows.
            string unit = shapefileResult.Units[0].Unit;
            string[] lines = shapefileResult.CSV.Split(new[] { '\n' }, RemoveEmptyEntries);
            if (lines.Length == 0)
            {
                yield break;
            }
            // Elevations in feet are converted to metres; any other unit is taken as metres.
            double mult = unit == "ft" ? Units.FEET_TO_METERS_MULTIPLIER : 1;

            // Starting at 1 skips the header line. Any fields after the third are ignored.
            for (var i = 1; i < lines.Length; i++)
            {
                var values = lines[i].Split(',');
                if (
                    values.Length < 3 ||
                    string.IsNullOrEmpty(values[0]) ||
                    string.IsNullOrEmpty(values[1]) ||
                    string.IsNullOrEmpty(values[2])
                    )
                {
                    continue;
                }
                if (!IsNumeric(values[0]) || !IsNumeric(values[1]) || !IsNumeric(values[2]))
                {
                    continue;
                }
                // The second field is passed before the first, and every row uses the caller's
                // zone rather than a zone worked out for that row.
                var row = new XYZPoint(

                    ConvertLlToUtm(
                        double.Parse(values[1], CultureInfo.InvariantCulture),
                        double.Parse(values[0], CultureInfo.InvariantCulture),
                        utmZone,
                        utmNS),
                    mult * double.Parse(values[2], CultureInfo.InvariantCulture));

                yield return row;
            }
        }
        
        public static bool IsNumeric(string s)
        {
            // Invariant culture matches the double.Parse calls that later read the same fields.
            bool parsed = double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var result);
            if (!parsed)
            {
                return parsed;
            }
            // Rejects values that parse but would poison later arithmetic, including the ±MaxValue
            // sentinels.
            return !double.IsInfinity(result) && !double.IsNaN(result) && result != double.MaxValue && result != double.MinValue;
        }
    }
}
