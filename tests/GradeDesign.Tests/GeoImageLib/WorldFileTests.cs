/*
 * Tests world-file handling: a world file that sits beside an image is found by its derived name
 * and read into scale and origin, and parsing a world file's lines gives the same numbers whatever
 * the thread's culture.
 */
using System.IO;
using System.Linq;
using GeoImageLib;
using Xunit;

namespace GradeDesign.Tests.GeoImageLib
{
    public class WorldFileTests
    {
        [Fact]
        public void WorldFileBesideAnImageIsFoundAndRead()
        {
            // A fresh random folder means the only world file beside map.png is the one written
            // here.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            try
            {
                var image = Path.Combine(folder, "map.png");
                // The image itself is never written; the six lines follow the world-file order of
                // x pixel size, two rotation terms, y pixel size (negative because rows run
                // south), then the x and y of the first pixel.
                File.WriteAllLines(Path.Combine(folder, "map.pgw"), new[] { "0.5", "0", "0", "-0.5", "500000.25", "6000000.75" });

                // GetWorldFilePathFromImagePath yields candidate names, and the first one that
                // exists is taken, here the .pgw written for a .png.
                var worldFileName = WorldFile.GetWorldFilePathFromImagePath(image).First(File.Exists);
                var worldFile = WorldFile.Load(worldFileName);

                Assert.Equal(".pgw", Path.GetExtension(worldFileName));
                Assert.Equal(0.5, worldFile.XScale);
                Assert.Equal(-0.5, worldFile.YScale);
                Assert.Equal(500000.25, worldFile.XOrigin);
                Assert.Equal(6000000.75, worldFile.YOrigin);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AWorldFileIsReadWithPeriodDecimalsUnderACommaCulture()
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as its decimal separator, so culture-bound parsing would misread
            // "0.5".
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                var worldFile = WorldFile.ParseWorldFile(new[] { "0.5", "0", "0", "-0.5", "500000.25", "6000000.75" });

                Assert.Equal(0.5, worldFile.XScale);
                Assert.Equal(-0.5, worldFile.YScale);
                Assert.Equal(500000.25, worldFile.XOrigin);
                Assert.Equal(6000000.75, worldFile.YOrigin);
            }
            finally
            {
                // Restores the saved culture so later tests on this thread are not affected.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
