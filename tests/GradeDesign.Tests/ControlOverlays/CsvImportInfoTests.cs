using System;
using System.IO;
using ControlOverlays;
using Xunit;

namespace GradeDesign.Tests.ControlOverlays
{
    // PointOverlay and the other overlays derive from LayerVariables, which holds WPF images and
    // cannot be created under Mono; the CSV check the import runs first is static.
    public class CsvImportInfoTests
    {
        [Fact]
        public void ACsvOfLongitudesAndLatitudesIsReadPastABadLine()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            try
            {
                File.WriteAllText(path, "longitude,latitude,label\n151.20,-33.86,A\nnot,a,number\n\n151.21;-33.87;B\n");

                var info = Import.GetCsvInfo(path);

                Assert.True(info.LatLonCoordinates);
                Assert.Equal(new[] { "56S" }, info.UtmZones);

                File.WriteAllText(path, "easting,northing\nx,y\n");
                Assert.ThrowsAny<Exception>(() => Import.GetCsvInfo(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
