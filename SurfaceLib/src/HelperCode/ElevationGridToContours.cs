/*
 * Turns a value grid into contour polylines per level. The contour list is bracketed by infinities
 * and split into value bands, and the grid is quantized to those bands. The boundary edges between
 * bands are then chained in two passes. A streaming pass attaches each edge to the first open
 * piece it extends, and a repeated pass merges open pieces of equal level that share an end point.
 * Closed and open pieces are returned together, each simplified.
 */
using MapLib;
using Shapes2DHelper;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;

namespace SurfaceLib.HelperCode
{
	public static class ElevationGridToContours
	{
		public static List<System.Tuple<double,List<Point>>> CreateVectorContours(
			SerializableGridLayer grid, List<double> contourValues,
			CancellationToken cancellationToken = default(CancellationToken))
		{
			return CreateVectorContours(grid.Grid, grid.NullValue, contourValues, cancellationToken);
		}

		public static List<System.Tuple<double, List<Point>>> CreateVectorContours(RasterStoreFast raster, 
			List<double> contourValues, 
			CancellationToken cancellationToken = default(CancellationToken))
		{
			return CreateVectorContours(raster.Grid, raster.NullValue, contourValues, cancellationToken);
		}

		public static List<System.Tuple<double, List<Point>>> CreateVectorContours(
			double[,] grid, double nullValue, 
			List<double> contourValues,
			CancellationToken cancellationToken = default(CancellationToken))
		{
			// The caller's list is changed in place. For values 10 and 20 it becomes -∞, 10, 20,
			// +∞, giving bands (-∞,10), (10,20) and (20,+∞), each stored as Point X..Y.
			if(contourValues[0] != double.NegativeInfinity)
			{
				contourValues.Insert(0,double.NegativeInfinity);
			}
			if (contourValues[contourValues.Count-1] != double.PositiveInfinity)
			{
				contourValues.Add(double.PositiveInfinity);
			}
			List<Point> ranges = new List<Point>();
			for(int i=0; i<contourValues.Count-1;i++)
			{
				ranges.Add(new Point(contourValues[i], contourValues[i + 1]));
			}
			List<System.Tuple<double, Point, Point>> edges = GridHelpers.GetEdgesContactingAGreaterValue(GridHelpers.QuantizeGrid(grid, nullValue, ranges), nullValue);

			List<System.Tuple<double, List<Point>>> closedPolygons = new List<System.Tuple<double,List<Point>>>();
			List<System.Tuple<double, List<Point>>> partialPolygons = new List<System.Tuple<double, List<Point>>>();

			for(int i=0,iMax=edges.Count;i<iMax;iMax--) // each processed edge is removed from the front of the list, so i stays at 0 while iMax counts down the remaining edges.
			{
				cancellationToken.ThrowIfCancellationRequested();
				bool added = false;
				for(int j=0; j<partialPolygons.Count;j++)
				{
					System.Tuple<double, List<Point>> poly = partialPolygons[j];
					if (edges[i].Item1 == poly.Item1)
					{
						// An edge extends a piece only head-to-tail. If its start meets the
						// piece's last point, its end is appended; if its end meets the piece's
						// first point, its start is prepended. A reversed edge is not matched
						// here.
						if (edges[i].Item2 == poly.Item2[poly.Item2.Count-1])
						{
							poly.Item2.Add(edges[i].Item3);
							added = true;
						}
						else if (edges[i].Item3 == poly.Item2[0])
						{
							poly.Item2.Insert(0, edges[i].Item2);
							added = true;
						}
						if (added)
						{
							// More than two points with equal ends means the piece has closed into
							// a ring, so it leaves the open list and is no longer offered later
							// edges.
							if (poly.Item2.Count > 2 && poly.Item2[0] == poly.Item2[poly.Item2.Count - 1])
							{
								closedPolygons.Add(poly);
								partialPolygons.RemoveAt(j);
							}
							break;
						}
					}
				}
				if (!added)
				{
					partialPolygons.Add(new System.Tuple<double, List<Point>>(edges[i].Item1, new List<Point>() { edges[i].Item2, edges[i].Item3 }));
				}
				edges.RemoveAt(i);
			}

			// this joins up pieces of the polygons from the edges that we have been unable to joint yet
			bool stillJoining = true;
			while (stillJoining)
			{
				cancellationToken.ThrowIfCancellationRequested();
				stillJoining = false;
				int partCountMaxIndex = partialPolygons.Count;
				for (int i = 0; i < partCountMaxIndex; i++)
				{
					List<Point> start = partialPolygons[i].Item2;
					for (int j = i + 1; j < partCountMaxIndex; j++)
					{
						List<Point> end = partialPolygons[j].Item2;
						// Only pieces of the same level are merged where they share an end point.
						if (partialPolygons[i].Item1 == partialPolygons[j].Item1 && (start[0] == end[end.Count-1] || start[start.Count-1] == end[0])) {
							// The shared point is dropped from one side before splicing, so it
							// appears only once in the merged list.
							if (start[0] == end[end.Count - 1])
							{
								start.RemoveAt(0);
								start.InsertRange(0, end);
							}
							else
							{
								start.RemoveAt(start.Count - 1);
								start.AddRange(end);
							}
							stillJoining = true;
							partialPolygons.RemoveAt(j);
							// Shrinking the bound and stepping j back keeps the scan on the item
							// that slid into slot j after the removal.
							partCountMaxIndex--;
							j--;
						}
					}
				}
			}

			partialPolygons.AddRange(closedPolygons);
			// Simplification uses a tolerance of 0.5 in the points' own units.
			partialPolygons = partialPolygons.Select(s => System.Tuple.Create(s.Item1, LineSimplifier.DouglasPeuckerReduction(s.Item2, 0.5))).ToList();

			return partialPolygons;
		}
    }
}
