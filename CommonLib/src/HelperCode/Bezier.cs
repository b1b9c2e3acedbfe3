/*
 * Models a spline as ordered nodes with optional handles and samples it into line segments for
 * drawing. Spline pairs each node with the next one. It uses the first node's second handle and
 * the next node's first handle as tangent hints and asks Bezier.FindOnConstrained for points along
 * that span. FindOnConstrained keeps X linear in t and makes Y a cubic whose end slopes follow the
 * handles, so SplitBezierConstrained can turn an X back into t. SplineNodeDraggable stores its
 * handles as offsets so they follow their node.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace CommonLib.HelperCode
{
    public class Spline
    {
        public string Name { get; set; }

        public Color StrokeColor { get; set; }

        public List<SplineNode> Nodes { get; set; } = new();

        /// <summary>
        /// Samples each span between consecutive nodes at t = 0, 0.1, …, 1.0, giving ten two-point
        /// segments per span. Three nodes give 20 segments, and fewer than two nodes give an empty
        /// list.
        /// </summary>
        public List<Point[]> GetBezierSegments()
        {
            List<Point[]> result = new List<Point[]>();
            for (int i = 1; i < Nodes.Count; i++)
            {
				for (int k = 0; k < 10; k++)
				{
                    double t = k * 0.1;
                    result.Add(new Point[]
                    {
                        Bezier.FindOnConstrained(Nodes[i - 1].NodeCoords, Nodes[i - 1].Handle2Coords, Nodes[i].Handle1Coords, Nodes[i].NodeCoords, t),
                        Bezier.FindOnConstrained(Nodes[i - 1].NodeCoords, Nodes[i - 1].Handle2Coords, Nodes[i].Handle1Coords, Nodes[i].NodeCoords, (k + 1) * 0.1)
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Flattens the segments into a polyline: the start of the first segment, then each
        /// segment's end point. Three nodes yield 21 points, and no segments yield an empty list.
        /// </summary>
        public List<Point> GetBezierPath()
        {
            List<Point[]> lines = GetBezierSegments();
            List<Point> result = new List<Point>();
            for (int i = 0; i < lines.Count; i++)
            {
                if (i == 0) { result.Add(lines[i][0]); }
                result.Add(lines[i][1]);
            }
            return result;
        }
    }

    public class Bezier
    {

		/// <summary>
		/// Follows the de Casteljau pattern for a cubic with control points a, b, c, d: three
		/// interpolations between neighbours, then two, then one.
		/// </summary>
		public static Point FindOnBezier(Point a, Point b, Point c, Point d, double t)
		{
			Point ab = PolyLineUtils.Interpolate(a, b, t);
			Point bc = PolyLineUtils.Interpolate(b, c, t);
			Point cd = PolyLineUtils.Interpolate(c, d, t);
			Point abbc = PolyLineUtils.Interpolate(ab, bc, t);
			Point bccd = PolyLineUtils.Interpolate(bc, cd, t);
			return PolyLineUtils.Interpolate(abbc, bccd, t);
		}

		/// <summary>
		/// Returns dy/dx. When |X| is at most 0.0001 it returns a fixed large slope signed by Y,
		/// and a Y of zero counts as negative. Example: (2, 4) gives 2.
		/// </summary>
		private static double getSlope(Vector offset)
		{
			double slope;
			if (Math.Abs(offset.X) > 0.0001)
			{
				slope = offset.Y / offset.X;
			}
			else
			{
				slope = offset.Y > 0 ? 99999999 : -99999999;
			}

			return slope;
		}

		/// <summary>
		/// The handles set only the end directions, not the curve's pull, so two handles at
		/// different distances but the same angle give the same point.
		/// </summary>
		public static Point FindOnConstrained(Point start, Point? slopeIndicator1, Point? slopeIndicator2, Point end, double t)
		{
			if (slopeIndicator1.HasValue && slopeIndicator2.HasValue)
			{
				// https://stackoverflow.com/questions/10405870/find-bezier-control-points-under-two-points-constraint
				double m0 = getSlope(slopeIndicator1.Value - start);
				double m1 = getSlope(end - slopeIndicator2.Value);

				Vector d = end - start;
				// These coefficients make the slope at t = 0 equal m0 and at t = 1 equal m1, and
				// a0 + a1 + a2 = d.Y puts t = 1 on end. Example: start (0,0), end (10,10), both
				// slopes 0 gives a2 = -20, a1 = 30, a0 = 0, and t = 0.5 gives (5, 5).
				double a2 = d.X * (m0 + m1) - 2 * d.Y;
				double a1 = d.Y - (m0 * d.X) - a2;
				double a0 = (m0 * d.X);

				double y = start.Y + t * (a0 + t * (a1 + t * a2)); // At^3 + Bt^2 + Ct + D
				return new Point(start.X + t * (d.X), y);
			}

			// If either handle is null, the point lies on the straight line from start to end.
			return PolyLineUtils.Interpolate(start, end, t);
		}

		/// <summary>
		/// Given a segment and an X=value, will find the coordinates and the derivative at that point
		/// </summary>
		/// <param name="handleSize">The size of the output handles</param>
		public static (Point result, Point resultHandle1, Point resultHandle2) SplitBezierConstrainedHandles(Point start, Point? slopeIndicator1, Point? slopeIndicator2, Point end, double x, double handleSize)
		{
			var (result, resultDerivative) = SplitBezierConstrained(start, slopeIndicator1, slopeIndicator2, end, x);

			// dx is chosen so that (dx, dx*slope) has length handleSize. With slope 0.75 and size
			// 5, dx = 5/1.25 = 4, and the handles sit at result ∓ (4, 3), with Handle1 at the
			// smaller X.
			double dx = (handleSize / Math.Sqrt(1 + resultDerivative * resultDerivative));
			Vector dp = new(dx, dx * resultDerivative);
			Point resultHandle1 = result - dp;
			Point resultHandle2 = result + dp;

			return (result, resultHandle1, resultHandle2);
		}

		/// <summary>
		/// Given a segment and an X=value, will find the coordinates and the derivative at that point. 
		/// The derivative is the tangent at that location on the segment and can be used to make handles on the point
		/// </summary>
		public static (Point result, double derivative) SplitBezierConstrained(Point start, Point? slopeIndicator1, Point? slopeIndicator2, Point end, double x)
		{
			Vector d = end - start;
			// Inverts the linear X mapping, so x = start.X gives t = 0 and x = end.X gives t = 1.
			double t = (x - start.X) / d.X;

			var result = FindOnConstrained(start, slopeIndicator1, slopeIndicator2, end, t);
			
			if (slopeIndicator1.HasValue && slopeIndicator2.HasValue)
			{
				// https://stackoverflow.com/questions/10405870/find-bezier-control-points-under-two-points-constraint
				double m0 = getSlope(slopeIndicator1.Value - start);
				double m1 = getSlope(end - slopeIndicator2.Value);

				double a2 = d.X * (m0 + m1) - 2 * d.Y;
				double a1 = d.Y - (m0 * d.X) - a2;
				double a0 = (m0 * d.X);

				// dy/dx is (dy/dt)/(dx/dt), with dy/dt = a0 + 2*a1*t + 3*a2*t² and dx/dt = d.X.
				double resultD = ((3 * a2 * t + 2 * a1) * t + a0) / d.X;
				return (result, resultD);
			}
			return (result, getSlope(d));
		}
    }

    public class SplineNode
    {
        public int Id { get; set; }
        public string Name => Id.ToString();
        public Point NodeCoords { get; set; }
        /// <summary>
        /// Handle1 shapes the span arriving at this node and Handle2 the span leaving it; a null on
        /// either side of a span makes that span straight.
        /// </summary>
        public Point? Handle1Coords { get; set; }
        public Point? Handle2Coords { get; set; }
    }

    public class SplineNodeDraggable
    {
        public int Id { get; set; }
        public string Name => Id.ToString();
        public Point NodeCoords { get; set; }
        /// <summary>
        /// Setting a handle's coordinates stores an offset from the current NodeCoords, so when
        /// moving both, set NodeCoords first.
        /// </summary>
        public Vector Handle1Offset { get; set; }
        public Point Handle1Coords
        {
            get
            {
                return NodeCoords + Handle1Offset;
            }
            set
            {
                Handle1Offset = value - NodeCoords;
            }
        }
        public Vector Handle2Offset { get; set; }
        public Point Handle2Coords
		{
			get
			{
                return NodeCoords + Handle2Offset;
			}
            set
			{
                Handle2Offset = value - NodeCoords;
			}
		}
    }
}
