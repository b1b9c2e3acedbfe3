using System;
using CommonLib.HelperCode;
using static System.Math;
using static CommonLib.HelperCode.PolyLineUtils;
using static CommonLib.HelperCode.UnitConversions;
using System.ComponentModel;
using System.Windows;
using System.Collections.Generic;
using System.Linq;

namespace Shapes2DHelper
{
    /// <summary>
    /// Contains helper functions for manipulating polylines
    /// </summary>
    public static class PolylineHelpers
    {

		/// <summary>
		/// Offsets a polyline multiple times in a given direction
		/// </summary>
		/// <param name="polyline">A list of points in a line</param>
		/// <param name="distance">Distance to offset the line by each time</param>
		/// <param name="dir">Direction to offset by, Right or Left</param>
		/// <param name="offsetCount">Number of offsets to produce</param>
		/// <param name="tolerance">Tolerance for simplifying the offsets after the first</param>
		/// <returns>The offset polylines, stopping early when an offset comes out empty</returns>
		public static List<List<Point>> OffsetPolylineMultipleTimes(IEnumerable<Point> polyline, double distance, Handedness dir, uint offsetCount = 1u, double tolerance = 0.005)
        {
			// The first offset is never simplified, as its tolerance is 0; later ones use the
			// given tolerance.
			List<List<Point>> output = new List<List<Point>> { OffsetPolyline(polyline, distance, dir) };
			for (int i = 1; i < offsetCount; i++)
			{
				var prev = OffsetPolyline(output.Last(), distance, dir, tolerance);
				// An empty offset means the line has collapsed, so further offsets would be empty
				// too.
				if (prev.Count <= 0)
					break;
				else output.Add(prev);
			}

			return output;
		}


		/// <summary>
		/// Offset an entire polyline by a certain amount
		/// </summary>
		/// <param name="polyline">A list of points in a line</param>
		/// <param name="distance">Distance to offset the line by</param>
		/// <param name="dir">Direction to offset by, Right or Left</param>
		/// <param name="tolerance">Tolerance for simplifying the line</param>
		public static List<Point> OffsetPolyline(IEnumerable<Point> polyline, double distance, Handedness dir, double tolerance = 0)
		{
            if (distance == 0)
				return polyline.ToList();

            List<Point> result = new List<Point>();
            // An empty input returns an empty list and a null input returns null; any input of a
            // single point fails when the second point is read.
            if (polyline == null || !polyline.Any())
            {
                return (polyline == null ? null : polyline.ToList());
            }
            if (!Enum.IsDefined(typeof(Handedness), dir))
            {
                throw new InvalidEnumArgumentException(nameof(dir), ((int)dir), typeof(Handedness));
            }

            double delta = (dir == Handedness.Right) ? distance : -distance;

            Vector sidewaysBehind;
            double lenBehind;
            Point at = polyline.First();
            Point ahead = polyline.Skip(1).First();
            double lenAhead = (at - ahead).Length;
            var sideways = GetUnitSideStep(at, ahead);

            result.Add(at + delta * sideways);
            bool possibleLoop = true;
            bool guideAdd(Point point)
            {
                bool pointWasAdded = false;
                if (possibleLoop)
                {
                    pointWasAdded = AddPointWithoutLoops(result, point);
                    if (pointWasAdded)
                        possibleLoop = false;
                }
                else if (result.Count == 0 || (result[result.Count - 1].X != point.X || result[result.Count - 1].Y != point.Y))
                {
                    result.Add(point);
                }
                return pointWasAdded;
            }

            void goNext(Point nextUp)
            {
                at = ahead;
                ahead = nextUp;
                sidewaysBehind = sideways;
                sideways = GetUnitSideStep(at, ahead);
                lenBehind = lenAhead;
                lenAhead = (at - ahead).Length;
            }
            int lastGoodResultCount = 1;

            foreach (var next in polyline.Skip(2))
            {
                goNext(next);

                bool inwards = sidewaysBehind.X * sideways.Y - sidewaysBehind.Y * sideways.X < 0;
                double rot = Vector.AngleBetween(sideways, sidewaysBehind);
                double absRot = 180 - Abs(rot);

                // Largest turn, in degrees, for which the two neighbouring offset segments still
                // overlap; with delta 1 and both lengths 10 this is about 11.5 degrees.
                double maxSmoothRot = Rad2Deg(inwards ? delta / lenBehind + delta / lenAhead : (-delta / lenBehind - delta / lenAhead));

                Point eq = at + delta * sidewaysBehind;
                var intersect = FindIntersectionOfLineSegmentWithLineSegment(result[result.Count - 1], eq, at + delta * sideways, ahead + delta * sideways, true);
                // True when the corner turns away from the offset side, leaving a gap between the
                // two offset segments that is filled by an arc around the vertex.
                if (inwards ^ (delta > 0))
                {
                    guideAdd(eq);

                    double fullArcLength = PI * delta * rot / 180;

                    // One arc point per 10 degrees of turn or per unit of arc length, whichever
                    // gives fewer, and at least one; a 90 degree turn at delta 2 gives Min(9,
                    // 3.14) so 4 steps.
                    int steps = Max(1, (int)Ceiling(Min(Abs(rot) / 10, Abs(fullArcLength) / 1)));
                    if (Abs(rot) > 0.001)
                    {
                        double step = rot / steps;
                        for (int t = 1; t < steps; t++)
                            guideAdd(at + delta * sidewaysBehind.Rotate(t * step));
                        guideAdd(at + delta * sideways);
                    }

                    lastGoodResultCount = result.Count;

                }
                else if (intersect != null)
                {
                    guideAdd((Point)intersect);
                    lastGoodResultCount = result.Count;
                }
                else if (maxSmoothRot < absRot)
                {
                    double hypotenuse = delta / Sin(Deg2Rad(absRot / 2));
                    Vector hypDir = -sideways.Rotate(-absRot / 2 - 90);

                    guideAdd(at + hypotenuse * hypDir);
                    lastGoodResultCount = result.Count;
                }
                else
                {
                    // The corner folds back onto itself; while only the start point exists and the
                    // incoming segment is not much longer than the outgoing one, that start is
                    // dropped.
                    if ((result.Count <= 1) && (lenBehind < lenAhead + Abs(delta)))
                    {
                        result.Clear();
                    }
                    else
                    {
                        guideAdd(eq);
                    }
                    guideAdd(at + delta * sideways);
                    // Later points must again be checked against the loop this fold may have made.
                    possibleLoop = true;
                }

            }
            if (guideAdd(ahead + delta * sideways))
                lastGoodResultCount = result.Count;
            /* drop the points added after the last good corner */
            while (lastGoodResultCount + 1 < result.Count)
            {
                result.RemoveAt(result.Count - 1);
            }

            // Simplification runs for any tolerance of zero or more; only a negative tolerance
            // returns the raw points.
            return (tolerance < 0) ? result : LineSimplifier.DouglasPeuckerReduction(result, tolerance);
		}
	}
}
