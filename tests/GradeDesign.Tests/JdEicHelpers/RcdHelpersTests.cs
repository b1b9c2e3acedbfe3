/*
 * Each test writes guidance lines into a fresh temporary card folder and reads them back. The
 * lines go through RcdHelpers.GetGuidancePaths, then ExportCurves, then SwmTracks.LoadDitchTracks,
 * in that order. The tests then check the field, the track names and the coordinates that come
 * back. Read coordinates are rounded to 7 decimals before comparing, so round-trip differences
 * below that are tolerated. The folder is deleted in finally even when an assertion fails.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonLib.HelperCode;
using JdEicHelpers;
using Xunit;

namespace GradeDesign.Tests.JdEicHelpers
{
    public class RcdHelpersTests
    {
        [Fact]
        public void DitchTrackWrittenToCardReadsBack()
        {
            var card = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(card);
            try
            {
                var line = new List<XYZPoint> { new XYZPoint(151.9, -27.5, 400), new XYZPoint(151.9005, -27.5004, 399.6), new XYZPoint(151.901, -27.5008, 399.1) };
                // The single list is named "Drain 1" and tagged with CURVE_DITCHTRACKS, the same
                // tag the export below is asked to write.
                var paths = RcdHelpers.GetGuidancePaths("Client", "Farm", "Field 1", line, "Drain 1", new List<string> { RcdHelpers.CURVE_DITCHTRACKS });

                RcdHelpers.ExportCurves(card, SwmTracks._hostID, SystemType.GS2_2600, "Client", "Farm", "Field 1", "", paths, null, RcdHelpers.CURVE_DITCHTRACKS);
                // Single() requires exactly one curve set to come back from the card for the one
                // field that was written.
                var read = (SwmCurveSet)SwmTracks.LoadDitchTracks(card).Single();

                var track = (Track)read.Tracks.Single();
                Assert.Equal("Field 1", read.Field);
                Assert.Equal("Drain 1", track.Name);
                // The export puts a copy of the first point in front as the display's helper point.
                Assert.Equal(new[] { line[0] }.Concat(line).Select(p => (p.X, p.Y)), track.Path.Select(p => (System.Math.Round(p.X, 7), System.Math.Round(p.Y, 7))));
            }
            finally
            {
                Directory.Delete(card, true);
            }
        }

        [Fact]
        public void TwoDitchTracksWrittenToCardReadBackAsTwoTracks()
        {
            var card = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(card);
            try
            {
                var first = new List<XYZPoint> { new XYZPoint(151.9, -27.5), new XYZPoint(151.9005, -27.5004) };
                // These points have no third value given; the Z values read back below come from
                // the export, not from these points.
                var second = new List<XYZPoint> { new XYZPoint(151.91, -27.51), new XYZPoint(151.9105, -27.5104), new XYZPoint(151.911, -27.5108) };
                // This overload takes named lines, and the order given here ("Drain 1", then
                // "Drain 2") is the order checked after reading.
                var paths = RcdHelpers.GetGuidancePaths("Client", "Farm", "Field 1",
                    new[] { System.Tuple.Create("Drain 1", first), System.Tuple.Create("Drain 2", second) }, new List<string> { RcdHelpers.CURVE_DITCHTRACKS });

                RcdHelpers.ExportCurves(card, SwmTracks._hostID, SystemType.GS2_2600, "Client", "Farm", "Field 1", "", paths, null, RcdHelpers.CURVE_DITCHTRACKS);
                var tracks = ((SwmCurveSet)SwmTracks.LoadDitchTracks(card).Single()).Tracks.Cast<Track>().ToList();

                Assert.Equal(new[] { "Drain 1", "Drain 2" }, tracks.Select(t => t.Name));
                // The second track is checked so that the helper point is shown to repeat that
                // track's own first point and not the first track's.
                Assert.Equal(new[] { second[0] }.Concat(second).Select(p => (p.X, p.Y)), tracks[1].Path.Select(p => (System.Math.Round(p.X, 7), System.Math.Round(p.Y, 7))));
                // Each track reads its own slope values, from the helper point's 999.9 on.
                Assert.Equal(new[] { 999.9f, 1, 1, 1 }.Select(z => (double)z), tracks[1].Path.Select(p => p.Z));
            }
            finally
            {
                Directory.Delete(card, true);
            }
        }
    }
}
