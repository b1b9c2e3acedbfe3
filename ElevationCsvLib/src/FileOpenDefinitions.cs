/*
 * Holds the settings for reading one delimited coordinate file; the CsvHelpers methods consult
 * them as they parse each row. Every value comes from the constructor except
 * CustomCoordinateSystem, which is assigned separately, and ZValuesToExclude, which starts empty.
 */
using CommonLib.HelperCode;
using DotSpatial.Projections;
using System.Collections.Generic;

namespace ElevationCsvLib
{
    public class FileOpenDefinitions
    {
        public FileOpenDefinitions(string filename, int xIndex, int yIndex, int zIndex,
                                   ImportCoordinateType coordinateType, ImportDegreesFormat degreesFormat,
                                   ImportHemisphereIndicator hemisphereIndicator, int latitudeHemisphereIndex,
                                   int longitudeHemisphereIndex, ImportUtmZoneChoice utmZoneChoice,
                                   int manualUtmZone, string manualUtmHemisphere, int utmZoneIndex,
                                   char fieldDelimiter, bool hasHeaders, int numberOfLinesToIgnore,
                                   LengthTypes zUnits, bool mergeConsecutiveDelimiters,
                                   ImportDecimalSeparators decimalSeparator)
        {
            Filename = filename;
            XIndex = xIndex;
            YIndex = yIndex;
            ZIndex = zIndex;
            CoordinateType = coordinateType;
            DegreesFormat = degreesFormat;
            HemisphereIndicator = hemisphereIndicator;
            LatitudeHemisphereIndex = latitudeHemisphereIndex;
            LongitudeHemisphereIndex = longitudeHemisphereIndex;
            UtmZoneChoice = utmZoneChoice;
            ManualUtmZone = manualUtmZone;
            ManualUtmHemisphere = manualUtmHemisphere;
            UtmZoneIndex = utmZoneIndex;
            FieldDelimiter = fieldDelimiter;
            HasHeaderRow = hasHeaders;
            NumberOfLinesToIgnore = numberOfLinesToIgnore;
            ZValuesToExclude = new List<string>();
            ZUnits = zUnits;
            MergeConsecutiveDelimiters = mergeConsecutiveDelimiters;
            DecimalSeparator = decimalSeparator;
        }

        public string Filename { get; set; }

        public int XIndex { get; set; }

        public int YIndex { get; set; }

        /// <summary>
        /// -1 means there is no elevation column. LoadPoints may change it to 2 when it pads short
        /// rows.
        /// </summary>
        public int ZIndex { get; set; }

        public LengthTypes ZUnits { get; set; }

        /// <summary>
        /// Entries are "&lt;n", "&gt;n" or exact elevation text, all read by LoadPoints.
        /// </summary>
        public List<string> ZValuesToExclude { get; set; }

        public ImportCoordinateType CoordinateType { get; set; }

        public ImportDegreesFormat DegreesFormat { get; set; }

        public ImportHemisphereIndicator HemisphereIndicator { get; set; }

        /// <summary>
        /// Used only when HemisphereIndicator is FromColumn. This column's text goes with Y, and
        /// the longitude column's text goes with X.
        /// </summary>
        public int LatitudeHemisphereIndex { get; set; }

        public int LongitudeHemisphereIndex { get; set; }

        public ImportUtmZoneChoice UtmZoneChoice { get; set; }

        public int ManualUtmZone { get; set; }

        public string ManualUtmHemisphere { get; set; }

        /// <summary>
        /// Read only on the first accepted row of UTM data, and only when the zone choice is not
        /// Manual.
        /// </summary>
        public int UtmZoneIndex { get; set; }

        public char FieldDelimiter { get; set; }

        public bool MergeConsecutiveDelimiters { get; set; }

        public bool HasHeaderRow { get; set; }

        /// <summary>
        /// Lines skipped before the data, not counting the header; HasHeaderRow adds one more.
        /// </summary>
        public int NumberOfLinesToIgnore { get; set; }

        public ImportDecimalSeparators DecimalSeparator { get; set; }

        /// <summary>
        /// Source system for Other coordinates. The constructor does not set it, so it stays null
        /// until assigned.
        /// </summary>
        public ProjectionInfo CustomCoordinateSystem { get; set; }
    }
}
