using System.Windows;
using ControlMultiSlice;
using GlobalLib;
using Xunit;

namespace GradeDesign.Tests.ControlMultiSlice
{
    public class MultiSliceTests
    {
        [Fact]
        public void TheSliceLinesSplitTheExtentIntoTheSetNumberOfEqualParts()
        {
            // The tool's default strip count, 5 m strips along a 100 m length, turned to 30°.
            int count = ctrlMultiSplitButton.DEFAULT_STRIP_COUNT;
            var slices = new StripsAndSegments(5, count, 100, new Point(1000, 2000)) { Bearing = 30 };

            var lines = slices.SliceLines();
            var outline = slices.Boundary(slices);

            // Across the extent from its first corner, the dividers fall every 5 m and run its
            // whole length, so each of the parts is 5 m by 100 m, a tenth of the area.
            Vector across = outline[3] - outline[0];
            Vector along = outline[1] - outline[0];
            Assert.Equal(5.0 * count, across.Length, 9);
            across.Normalize();
            Assert.Equal(count - 1, lines.Count);
            for (int k = 0; k < lines.Count; k++)
            {
                Assert.Equal(5.0 * (k + 1), Vector.Multiply(lines[k][0] - outline[0], across), 9);
                Assert.Equal(5.0 * (k + 1), Vector.Multiply(lines[k][1] - outline[0], across), 9);
                Assert.Equal(along.Length, (lines[k][1] - lines[k][0]).Length, 9);
            }
        }
    }
}
