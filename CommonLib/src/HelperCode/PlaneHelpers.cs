/*
 * Estimates a height value at a 2D point from nearby known heights. One method uses the plane
 * through three points; the other two blend the four corners of a quad, where a null corner is
 * left out and the rest are averaged over the remaining weight. The methods share no state.
 */
using System;
using System.Linq;
using System.Windows;

namespace CommonLib.HelperCode
{
	public class PlaneHelpers
	{
		// for the function of plane A(2,3,4),B(1,2,1),C(3,5,1),target(4,2)
		public static double ValueOn3PointPlaneByNormal(Point target, Point point1, Point point2, Point point3, double z1, double z2, double z3)
		{
			// define a and b(in terms of calculation)
			var a = new[]{ point2.X-point1.X
				, point2.Y-point1.Y
				, z2-z1
			};

			// a and b are the edge vectors from point1 to point2 and to point3; their cross
			// product below gives the plane's normal (i, j, k).
			var b = new[]{ point3.X-point1.X
				, point3.Y-point1.Y
				, z3-z1
			};

			// outerproduct of a and b
			var datai = a[1] * b[2] - a[2] * b[1];
			var dataj = a[2] * b[0] - a[0] * b[2];
			var datak = a[0] * b[1] - a[1] * b[0];

			// The plane is i*x + j*y + k*z = D, solved for z at the target. For example, heights
			// 0, 1, 2 at (0,0), (1,0), (0,1) give a normal of (-1, -2, 1) and D = 0, so target
			// (0.5, 0.5) gives 1.5.
			var datad = datai * point1.X + dataj * point1.Y + datak * z1; // D

			// return value of target in plane
			return (datad - datai * target.X - dataj * target.Y) / datak;
		}

		/// <summary>
		/// Corners 1 to 4 sit at proportions (0,0), (1,0), (0,1) and (1,1). At x 0.25, y 0.5 with
		/// z2 null, the weights are 0.375, 0, 0.375 and 0.125, and the sum is divided by 0.875.
		/// </summary>
		public static double? ValueOnQuadByBilinearInterpolation(double xDistProportion, double yDistProportion, double? z1, double? z2, double? z3, double? z4)
		{
			double cornerWeight1() => (1 - xDistProportion) * (1 - yDistProportion);
			double cornerWeight2() => xDistProportion * (1 - yDistProportion);
			double cornerWeight3() => (1 - xDistProportion) * yDistProportion;
			double cornerWeight4() => xDistProportion * yDistProportion;

			var weight1 = z1 != null ? cornerWeight1() : 0;
			var weight2 = z2 != null ? cornerWeight2() : 0;
			var weight3 = z3 != null ? cornerWeight3() : 0;
			var weight4 = z4 != null ? cornerWeight4() : 0;

			var totalWeight = weight1 + weight2 + weight3 + weight4;

			// The result is null when every corner is null, or when every present corner has zero
			// weight, such as only z1 present at (1,1).
			if (totalWeight <= 0) return (double?)null;

			return ((z1 != null ? weight1 * z1.Value : 0)
					  + (z2 != null ? weight2 * z2.Value : 0)
					  + (z3 != null ? weight3 * z3.Value : 0)
					  + (z4 != null ? weight4 * z4.Value : 0)) / totalWeight;
		}

		[Obsolete]
		public static double? ValueOnQuadByCircularInterpolation(double xDistProportion, double yDistProportion, double? z1, double? z2, double? z3, double? z4)
		{
			// A corner's weight falls linearly with distance and is zero beyond 1. At the centre,
			// each corner is about 0.707 away and gets a weight near 0.293.
			double rWeight(double x, double y) => Math.Max(0, 1 - Math.Sqrt(x * x + y * y));

			var weight1 = z1 != null ? rWeight(xDistProportion, yDistProportion) : 0;
			var weight2 = z2 != null ? rWeight(1 - xDistProportion, yDistProportion) : 0;
			var weight3 = z3 != null ? rWeight(xDistProportion, 1 - yDistProportion) : 0;
			var weight4 = z4 != null ? rWeight(1 - xDistProportion, 1 - yDistProportion) : 0;

			var totalWeight = weight1 + weight2 + weight3 + weight4;

			if (totalWeight <= 0) return (double?)null;

			return ((z1 != null ? weight1 * z1.Value : 0)
					  + (z2 != null ? weight2 * z2.Value : 0)
					  + (z3 != null ? weight3 * z3.Value : 0)
					  + (z4 != null ? weight4 * z4.Value : 0)) / totalWeight;
		}
	}
}
