/*
 * Each test builds a sweep profile by hand from nodes chained by straight curves, with change
 * notifications suppressed on every object, then checks one operation: shifting all nodes, or
 * removing the last node.
 */
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using MapLib.Design_Tools;
using Xunit;

namespace GradeDesign.Tests.MapLib
{
    public class SweepProfileTests
    {
        [Fact]
        public void NodesMoveUpAndRightAlongTheirOwnAxes()
        {
            // Change notifications are muted: raising them looks up the WPF application.
            var left = new SweepNode { IsPropertyChangesSuppressed = true, Location = new Point(-2, 0) };
            var right = new SweepNode { IsPropertyChangesSuppressed = true, Location = new Point(2, 1) };
            var curve = new StraightCurve { IsPropertyChangesSuppressed = true, ParentLeft = left, ParentRight = right };
            // Each curve is linked from both of its nodes as well as naming them as parents, so
            // the nodes form a connected chain.
            left.CurveRight = right.CurveLeft = curve;
            var profile = new SweepProfile { IsPropertyChangesSuppressed = true };
            profile.Nodes = new[] { left, right }.ToObservable();

            // X is the offset across the section, Y the elevation.
            profile.moveNodesBy(0.5, Direction.North);
            profile.moveNodesBy(3, Direction.East);

            // Worked: the left node starts at (-2, 0), so north 0.5 then east 3 gives (1, 0.5);
            // the right node (2, 1) becomes (5, 1.5).
            Assert.Equal(new[] { new Point(1, 0.5), new Point(5, 1.5) }, profile.Nodes.Select(n => n.Location));
        }

        [Fact]
        public void RemovingAnEndNodeLeavesTheProfileWhole()
        {
            var nodes = new[] { 0, 1, 2 }.Select(x => new SweepNode { IsPropertyChangesSuppressed = true, Location = new Point(x, 0) }).ToArray();
            // Runs for i = 1 and 2, giving two curves that join nodes 0 to 1 and 1 to 2.
            for (int i = 1; i < 3; i++)
                nodes[i - 1].CurveRight = nodes[i].CurveLeft = new StraightCurve { IsPropertyChangesSuppressed = true, ParentLeft = nodes[i - 1], ParentRight = nodes[i] };
            var profile = new SweepProfile { IsPropertyChangesSuppressed = true, Nodes = nodes.ToObservable() };

            profile.RemoveNode(2);

            Assert.Equal(3, profile.Nodes.Count);
            Assert.True(profile.Validate(true));
        }
    }
}
