/*
 * Checks the parts of the CSV elevation import against a small temporary file: whether a column
 * holds only numbers, and how GetXorY turns projected values and degree strings into coordinates.
 */
using System.IO;
using CommonLib.HelperCode;
using ElevationCsvLib;
using ImportCoordinateType = ElevationCsvLib.ImportCoordinateType;
using ImportHemisphereIndicator = ElevationCsvLib.ImportHemisphereIndicator;
using ImportUtmZoneChoice = ElevationCsvLib.ImportUtmZoneChoice;
using Xunit;

namespace GradeDesign.Tests.ElevationCsvLib
{
    /// <summary>
    /// CsvHelpers.LoadPoints itself cannot run under Mono (its body holds a WindowSelectSingleItemFromList
    /// closure and MessageBox calls), so the column check and value parsing it relies on are tested.
    /// </summary>
    public class CsvPointsTests
    {
        [Fact]
        public void CsvColumnsAndCoordinatesAreReadAsTheImportDoes()
        {
            var file = Path.GetTempFileName();
            // A header row, then two data rows; the second row's last value is "abc", so column 2
            // fails the numeric check while column 1 still passes.
            File.WriteAllText(file, "E,N,Z\n500000,6000000,10.5\n500010,6000020,abc\n");
            try
            {
                var definition = new FileOpenDefinitions(file, 0, 1, 2, ImportCoordinateType.UTM, ImportDegreesFormat.DD,
                    ImportHemisphereIndicator.Sign, 0, 0, ImportUtmZoneChoice.Manual, 56, "S", 0, ',', true, 0,
                    LengthTypes.Meters, false, ImportDecimalSeparators.Period);

                Assert.True(CsvHelpers.ColumnIsNumeric(definition, 1));
                Assert.False(CsvHelpers.ColumnIsNumeric(definition, 2));
                Assert.Equal(6000020, CsvHelpers.GetXorY("6000020", ImportCoordinateType.UTM, ImportDegreesFormat.DD, ""));
                // Text that cannot be parsed comes back as NaN instead of throwing.
                Assert.True(double.IsNaN(CsvHelpers.GetXorY("abc", ImportCoordinateType.UTM, ImportDegreesFormat.DD, "")));
                // Degrees, minutes and seconds: 27 + 30/60 = 27.5, and the leading S makes it
                // negative; on the next line a trailing E leaves 150 + 15/60 = 150.25 positive.
                Assert.Equal(-27.5, CsvHelpers.GetXorY("S27 30 00", ImportCoordinateType.WGS84, ImportDegreesFormat.DMS, ""), 9);
                Assert.Equal(150.25, CsvHelpers.GetXorY("150 15 00E", ImportCoordinateType.WGS84, ImportDegreesFormat.DMS, ""), 9);
                // Decimal degrees keep the sign written in the text.
                Assert.Equal(-150.25, CsvHelpers.GetXorY("-150.25", ImportCoordinateType.WGS84, ImportDegreesFormat.DD, ""));
            }
            finally
            {
                // Runs even when an assertion fails, so no temporary file is left behind.
                File.Delete(file);
            }
        }
    }
}
