using System;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using ControlOverlays.ContoursTool.ContourModels;
using ControlOverlays.HelperCode;
using Xunit;
using ContourStopReason = ControlOverlays.HelperCode.ContourStopReason;

namespace GradeDesign.Tests.ControlOverlays
{
    // The contour bank models (Contour, ContourSet) hold WPF colours and 3-D points and cannot be
    // created under Mono; these tests run the path tracer they call.
    public class ContourBankTraceTests
    {
        // A cone 30 m high falling 1 m per metre from its peak at (20.5, 20.5), 1 m cells.
        private static double[,] cone()
        {
            var grid = new double[41, 41];
            for (int x = 0; x < 41; x++)
                for (int y = 0; y < 41; y++)
                    grid[x, y] = 30 - Math.Sqrt(Math.Pow(x - 20, 2) + Math.Pow(y - 20, 2));
            return grid;
        }

        private static readonly Rect envelope = new Rect(0, 0, 41, 41);
        private static readonly Point peak = new Point(20.5, 20.5);

        [Fact]
        public void ALevelContourGoesRoundTheConeAtItsStartHeightAndClosesIntoARing()
        {
            var path = new ContourPath(new XYZPoint(peak.X + 10, peak.Y, 20));

            var reason = ContourCalculations.ExtendContour(path, 0, 0, 1, cone(), envelope, -9999, null, 1);

            Assert.Equal(ContourStopReason.SelfIntersection, reason);
            Assert.All(path.Path, p => Assert.Equal(20, p.Z, 9));
            Assert.All(path.Path2D, p => Assert.Equal(10.0, (p - peak).Length, 0.05));
            // About 2πr of 1 m steps, ending back beside the start.
            Assert.InRange(path.Count, 60, 66);
            Assert.True((path.Path2D.Last() - path.Path2D.First()).Length < 1.5);
        }

        [Fact]
        public void AGradedContourFallsAtItsGradeOnTheGroundUntilItReachesTheEdge()
        {
            var grid = cone();
            var path = new ContourPath(new XYZPoint(peak.X + 10, peak.Y, 20));

            var reason = ContourCalculations.ExtendContour(path, 0, 20, 1, grid, envelope, -9999, null, 1);

            Assert.Equal(ContourStopReason.Boundary, reason);
            for (int i = 1; i < path.Count; i++)
            {
                var step = (path.Path2D[i] - path.Path2D[i - 1]).Length;
                Assert.Equal(0.2 * step, path.Path[i - 1].Z - path.Path[i].Z, 1e-9);
            }
            // Each point but the last, whose half step lands among the edge cells, is on the
            // ground.
            for (int i = 0; i < path.Count - 1; i++)
                Assert.Equal(path.Path[i].Z, 30 - (path.Path2D[i] - peak).Length, 0.1);
            Assert.True(path.Path.Last().Z < 10);
        }

        [Fact]
        public void AReversedGradeSteeperThanTheGroundStopsAsTooSteepWithoutLosingItsStart()
        {
            var path = new ContourPath(new XYZPoint(peak.X + 10, peak.Y, 20));

            // Climbing 150 % on a cone that rises only 100 %: no heading reaches the grade.
            var reason = ContourCalculations.ExtendContour(path, 0, -150, 1, cone(), envelope, -9999, null, 1);

            Assert.Equal(ContourStopReason.SlopeTooHigh, reason);
            Assert.All(path.Path, p => Assert.False(double.IsNaN(p.X) || double.IsNaN(p.Y) || double.IsNaN(p.Z)));
        }
    }
}
