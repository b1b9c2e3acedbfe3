using System.Collections.Generic;
using System.Windows;
using ControlWheelTracks;
using Xunit;

namespace GradeDesign.Tests.ControlWheelTracks
{
    public class WheelTracksTests
    {
        [Fact]
        public void AClippedTrackIsExtendedBackAlongItsEndSegmentsByWhatWasClipped()
        {
            // A guide clipped 3 m at its start and 5 m at its end where it left the surface.
            var track = new TrackLine
            {
                Points = new List<Point> { new Point(10, 10), new Point(13, 14), new Point(13, 24) },
                StartClipped = 3,
                EndClipped = 5
            };

            var all = track.AllPoints;

            Assert.Equal(5, all.Count);
            // Back 3 m along (3, 4) / 5 before the start, on 5 m due north after the end.
            Assert.Equal(8.2, all[0].X, 9);
            Assert.Equal(7.6, all[0].Y, 9);
            Assert.Equal(13, all[4].X, 9);
            Assert.Equal(29, all[4].Y, 9);
            Assert.Equal(track.Points, all.GetRange(1, 3));

            // With nothing clipped the track is its own points.
            track.Points = new List<Point> { new Point(0, 0), new Point(1, 0) };
            track.StartClipped = track.EndClipped = 0;
            Assert.Equal(track.Points, track.AllPoints);
        }
    }
}
