using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using CommonLib.HelperCode;
using ControlGradeDesign;
using JdEicHelpers;
using MapLib;
using SurfaceLib.HelperCode;
using Xunit;

namespace GradeDesign.Tests.ControlGradeDesign
{
    /// <summary>
    /// RCD folders written by hand in the display SDK stand-in's JSON card files. The rows are
    /// turned into points as RcdList does it (a WPF control that Mono cannot create): its
    /// accuracy filter on column 5, CoordsConvert.ConvertLlToUtm of columns 0 and 1, column 2 as
    /// the height; then the surfacing of the point surfacer's SurfaceCreation.
    /// </summary>
    public class LogHelpersTests : IDisposable
    {
        private readonly string _card = Path.Combine(Path.GetTempPath(), "gd017-rcd-" + Guid.NewGuid().ToString("N"));
        private readonly string _rcd;

        public LogHelpersTests()
        {
            _rcd = Path.Combine(_card, "RCD");
            Directory.CreateDirectory(_rcd);
        }

        public void Dispose() => Directory.Delete(_card, true);

        private static string type(string name) => $"\"$type\": \"JohnDeere.EIC.ModelsImpl.{name}, JohnDeere.EIC\"";

        // Channels are written in another order than the one the rows take.
        private void writeLog(string alias, params (double Lon, double Lat, double Z, double VerticalMm)[] records)
        {
            string channel(string name, string units, Func<(double Lon, double Lat, double Z, double VerticalMm), double> value) =>
                $"{{ {type("DataModels.LogChannel")}, \"Name\": \"{name}\", \"Units\": \"{units}\", \"Values\": [{string.Join(", ", records.Select(r => value(r).ToString("R", CultureInfo.InvariantCulture)))}] }}";
            File.WriteAllText(Path.Combine(_rcd, alias + ".json"), $@"{{ {type("LogStream")}, ""Alias"": ""{alias}"",
  ""Field"": {{ {type("DataModels.Field")}, ""Name"": ""North"", ""Farm"": {{ {type("DataModels.Farm")}, ""Name"": ""Home"", ""Client"": {{ {type("DataModels.Client")}, ""Name"": ""Smith"" }} }} }},
  ""Channels"": [ {channel("Vertical accuracy", "mm", r => r.VerticalMm)}, {channel("Elevation", "m", r => r.Z)}, {channel("Latitude", "arcdeg", r => r.Lat)},
    {channel("Longitude", "arcdeg", r => r.Lon)}, {channel("Speed", "m/s", r => 2)}, {channel("Heading", "arcdeg", r => 90)} ] }}");
        }

        [Fact]
        public void TwoLoggedStreamsListBothAndTheChosenOneSurfacesToItsHeights()
        {
            writeLog("Survey A", (151.91, -27.51, 90, 10));
            // A 4 x 4 grid about 20 m apart on a plane rising 0.02 m a column and 0.01 m a row,
            // and a record in its middle whose 40 mm accuracy the import leaves out.
            var grid = Enumerable.Range(0, 16).Select(k => (Lon: 151.9 + 0.0002 * (k % 4), Lat: -27.5 + 0.0002 * (k / 4), Z: 100 + 0.02 * (k % 4) + 0.01 * (k / 4), VerticalMm: 20.0)).ToArray();
            writeLog("Survey B", grid.Concat(new[] { (151.9003, -27.4997, 0.0, 40.0) }).ToArray());

            Assert.Equal(new[] { "Survey A", "Survey B" }, LogHelpers.ImportLogStreamAliasesFromRcd(new DirectoryInfo(_rcd), Guid.Empty, false, null));

            var log = LogHelpers.ImportElevationsFromRcd(_rcd, Guid.Empty, new List<string> { "Survey B" }, false, CancellationToken.None, null).Single();
            Assert.Equal(("Smith", "Home", "North"), (log.Item1.Grower, log.Item1.Farm, log.Item1.Field));
            Assert.Equal(new[] { "Longitude", "Latitude", "Elevation" }, log.Item1.AvailableData.Take(3).Select(d => d.Name));
            var L = log.Item2;
            Assert.True(L.Count >= 6 && L[0].Count == L[1].Count && L[0].Count == L[2].Count && L[0].Count == L[5].Count);

            var zone = CoordsConvert.GetUtmZone(new Point(151.9, -27.5));
            var points = new PointsStore { UTMZone = zone, UTMNS = "S" };
            for (int i = 0; i < L[0].Count; i++)
            {
                if (Convert.ToDouble(L[5][i]) <= 1000d * 0.025)
                {
                    var p = CoordsConvert.ConvertLlToUtm(new Point(Convert.ToDouble(L[0][i]), Convert.ToDouble(L[1][i])), zone, "");
                    points.AddPoint(new XYZPoint(p.X, p.Y, Convert.ToDouble(L[2][i])));
                }
            }
            // CreateSurface's own raster names a WPF colour table: its 2 m raster over the points is
            // made here, and surfaced by its NearestThree pass.
            var all = points.MultiPointsStore();
            var envelope = new Rect(new Point(Math.Floor(all.XStats.Minimum / 2) * 2, Math.Floor(all.YStats.Minimum / 2) * 2),
                                    new Point(Math.Ceiling(all.XStats.Maximum / 2) * 2, Math.Ceiling(all.YStats.Maximum / 2) * 2));
            var surface = new RasterStoreFast { Envelope = envelope };
            surface.Grid = GridHelpers.InitializeGridWithValue((int)(envelope.Width / 2), (int)(envelope.Height / 2), surface.NullValue);
            new SurfaceCreation().applySurfacingAlgorithms(SurfaceMethod.NearestThree, new List<RasterStoreFast> { surface }, 30, 0, all.PointsTwoDTree);

            Assert.Equal(grid.Length, points.NumberOfPoints);
            // The heights at the four inner points, where the surface has cells all around.
            foreach (var (lon, lat, z, _) in new[] { grid[5], grid[6], grid[9], grid[10] })
            {
                Assert.Equal(z, surface.GetElevation(CoordsConvert.ConvertLlToUtm(new Point(lon, lat), zone, "")).Value, 2);
            }
        }

        [Fact]
        public void AnEmptyRcdFolderGivesTheEmptyListTheCallersReportAsNoValidData()
        {
            object rcdResult = LogHelpers.ImportElevationsFromRcd(_rcd, Guid.Empty, null, false, CancellationToken.None, null);
            object swmResult = new LogHelpers().ImportElevationsFromSwmRcd(new DirectoryInfo(_rcd), Guid.Empty);

            // The callers' test before "No valid data could be found in this RCD folder."
            Assert.True(rcdResult is List<Tuple<LogMetadata, List<List<string>>>> logs && logs.Count == 0);
            Assert.True(swmResult is List<Tuple<LogMetadata, List<List<string>>>> swmLogs && swmLogs.Count == 0);
        }
    }
}
