/*
 * Traces the boundary of a zone, given as a set of (column, row) pixels, into a closed ring of
 * vertices and then converts those vertices from grid to map coordinates. VectorizeZone starts on
 * the west side of a leftmost pixel and walks from pixel side to pixel side, keeping the zone on
 * its right. At each step getNextEdge looks at the two pixels ahead and picks a right turn, a left
 * turn or straight on. nextDirectionalEdge then builds the next step from nextPoint, nextEdge and
 * nextDirection. GetRingFromDirectionalEdges turns the steps into half-cell-offset vertices, and
 * ConvertGridCoordsToReal scales them using the raster envelope and cell size; every method is
 * static and no state is shared.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using CommonLib.HelperCode;
using Shapes2DHelper;

namespace MapLib
{
    public class ZoneVectorizeHelpers
    {
        /// <summary>
        /// Returns the ordered pixel sides around the region connected to the starting pixel, with
        /// rows growing southward because North steps to Y - 1. Pixels that touch only at a corner
        /// are joined through left turns. Example: the single pixel (2,3) gives North, East, South
        /// and West steps on that same pixel, four edges in all.
        /// </summary>
        public static List<DirectionalEdge> VectorizeZone(HashSet<Point<int>> points, int columnCount, int rowCount)
        {
            //find starting point and pixel edge
            var currentPoint = new Point<int>(int.MaxValue, int.MaxValue);
            // Keeps the first point with strictly smaller X. Among several leftmost pixels, which
            // one is kept depends on the set's enumeration order. Any of them has no zone pixel to
            // its west, so its west side always lies on the boundary.
            foreach (var p in points)
            {
                if (p.X < currentPoint.X) currentPoint = p;
            }

            //build a list of directional edges
            var directionalEdgesList = new List<DirectionalEdge>();
            // GetRingFromDirectionalEdges draws a northward step on the pixel's west side; the
            // Edge value East is a label that nextEdge keeps paired with North. The zone pixel
            // sits to the right of the travel direction.
            var firstDirectionalEdge = new DirectionalEdge(new Point<int>(currentPoint.X, currentPoint.Y), //first traverse northward along the east edge of the left-most pixel
                Edge.East, Direction.North);
            directionalEdgesList.Add(firstDirectionalEdge);

            var currentDirectionalEdge = firstDirectionalEdge;
            // The loop stops only when the walk reproduces the first edge's pixel, edge and
            // direction. That repeated edge is not added, and the ring builder still closes the
            // ring, because the last step ends where the first one begins.
            while (true)
            {
                currentDirectionalEdge = getNextEdge(currentDirectionalEdge, points, columnCount, rowCount);

                if (currentDirectionalEdge.PixelCenter.X == firstDirectionalEdge.PixelCenter.X && //we are done when we reach the first edge
                    currentDirectionalEdge.PixelCenter.Y == firstDirectionalEdge.PixelCenter.Y &&
                    currentDirectionalEdge.PixelEdge == firstDirectionalEdge.PixelEdge &&
                    currentDirectionalEdge.TravelDirection == firstDirectionalEdge.TravelDirection)
                {
                    break;
                }

                directionalEdgesList.Add(currentDirectionalEdge);

            }

            return directionalEdgesList;
        }

        /// <summary>
        /// Returns the next Edge following the provided first argument which also defines the pixel edge (West, East, North or South) and the direction (north, south, east or west) along which the zone pixel boundary should be traced.
        /// </summary>
        /// <param name="currentEdge"></param>
        /// <param name="points"></param>
        /// <param name="columnCount"></param>
        /// <param name="rowCount"></param>
        /// <returns></returns>
        private static DirectionalEdge getNextEdge(DirectionalEdge currentEdge, HashSet<Point<int>> points, int columnCount, int rowCount)
        {
            DirectionalEdge nextEdge;

            // Front-right is the pixel one step ahead. If it is missing or outside the grid, the
            // boundary bends around the current pixel's corner. Because this case is tested first,
            // a left turn happens only when both front pixels are present; otherwise the walk
            // steps straight on to the pixel ahead.
            if (!frontRightPointExists(currentEdge.PixelCenter, currentEdge.TravelDirection, points, columnCount, rowCount)) //right
            {
                nextEdge = nextDirectionalEdge(currentEdge.PixelCenter, currentEdge.PixelEdge, currentEdge.TravelDirection, TurnDirection.Right);
            }
            else if (frontLeftPointExists(currentEdge.PixelCenter, currentEdge.TravelDirection, points, columnCount, rowCount)) //left
            {
                nextEdge = nextDirectionalEdge(currentEdge.PixelCenter, currentEdge.PixelEdge, currentEdge.TravelDirection, TurnDirection.Left);
            }
            else //straight
            {
                nextEdge = nextDirectionalEdge(currentEdge.PixelCenter, currentEdge.PixelEdge, currentEdge.TravelDirection, TurnDirection.Straight);
            }

            return nextEdge;
        }

        /// <summary>
        /// Tests the diagonal pixel ahead and to the left: travelling north from (5,5), it checks
        /// (4,4). The bounds tests make cells outside the grid count as absent, so the trace turns
        /// at the raster border instead of stepping off it.
        /// </summary>
        private static bool frontLeftPointExists(Point<int> currentPoint, Direction currentDirection, HashSet<Point<int>> points, int columnCount, int rowCount)
        {
            var result = false;

            switch (currentDirection)
            {
                case Direction.East:
                    if (currentPoint.X < columnCount - 1 && currentPoint.Y > 0 && points.Contains(new Point<int>(currentPoint.X + 1, currentPoint.Y - 1))) return true; //the pixel to the front left exists
                    break;
                case Direction.North:
                    if (currentPoint.Y > 0 && currentPoint.X > 0 && points.Contains(new Point<int>(currentPoint.X - 1, currentPoint.Y - 1))) return true; //the pixel to the front left exists
                    break;
                case Direction.West:
                    if (currentPoint.X > 0 && currentPoint.Y < rowCount - 1 && points.Contains(new Point<int>(currentPoint.X - 1, currentPoint.Y + 1))) return true; //the pixel to the front left exists
                    break;
                case Direction.South:
                    if (currentPoint.Y < rowCount - 1 && currentPoint.X < columnCount - 1 && points.Contains(new Point<int>(currentPoint.X + 1, currentPoint.Y + 1))) return true; //the pixel to the front left exists
                    break;
            }

            return result;
        }

        /// <summary>
        /// Tests the pixel one step ahead in the travel direction: east is X + 1, north is Y - 1,
        /// west is X - 1 and south is Y + 1. As with the front-left test, cells beyond the grid
        /// count as absent.
        /// </summary>
        private static bool frontRightPointExists(Point<int> currentPoint, Direction currentDirection, HashSet<Point<int>> points, int columnCount, int rowCount)
        {
            var result = false;

            switch (currentDirection)
            {
                case Direction.East:
                    if (currentPoint.X < columnCount - 1 && points.Contains(new Point<int>(currentPoint.X + 1, currentPoint.Y))) return true; //the pixel to the front right exists
                    break;
                case Direction.North:
                    if (currentPoint.Y > 0 && points.Contains(new Point<int>(currentPoint.X, currentPoint.Y - 1))) return true; //the pixel to the front right exists
                    break;
                case Direction.West:
                    if (currentPoint.X > 0 && points.Contains(new Point<int>(currentPoint.X - 1, currentPoint.Y))) return true; //the pixel to the front right exists
                    break;
                case Direction.South:
                    if (currentPoint.Y < rowCount - 1 && points.Contains(new Point<int>(currentPoint.X, currentPoint.Y + 1))) return true; //the pixel to the front right exists
                    break;
            }

            return result;
        }

        /// <summary>
        /// Combines three independent helpers, each keyed on the same current direction and turn,
        /// into the next step.
        /// </summary>
        private static DirectionalEdge nextDirectionalEdge(Point<int> currentPoint, Edge currentEdge, Direction currentDirection, TurnDirection turnDirection)
        {
            return new DirectionalEdge(nextPoint(currentPoint, currentDirection, turnDirection), nextEdge(currentEdge, currentDirection, turnDirection), nextDirection(currentDirection, turnDirection));
            
        }

        /// <summary>
        /// A right turn stays on the same pixel and changes only the direction. Straight moves to
        /// the neighbour ahead, and a left turn moves to the diagonal front-left neighbour, which
        /// getNextEdge has already found in the set.
        /// </summary>
        private static Point<int> nextPoint(Point<int> currentPoint, Direction currentDirection, TurnDirection turnDirection)
        {
            var nextPoint = new Point<int>();

            switch (turnDirection)
            {
                case TurnDirection.Left:
                    switch (currentDirection)
                    {
                        case Direction.East:
                            nextPoint = new Point<int>(currentPoint.X + 1, currentPoint.Y - 1);
                            break;
                        case Direction.North:
                            nextPoint = new Point<int>(currentPoint.X - 1, currentPoint.Y - 1);
                            break;
                        case Direction.West:
                            nextPoint = new Point<int>(currentPoint.X - 1, currentPoint.Y + 1);
                            break;
                        case Direction.South:
                            nextPoint = new Point<int>(currentPoint.X + 1, currentPoint.Y + 1);
                            break;
                    }
                    break;
                case TurnDirection.Straight:
                    switch (currentDirection)
                    {
                        case Direction.East:
                            nextPoint = new Point<int>(currentPoint.X + 1, currentPoint.Y);
                            break;
                        case Direction.North:
                            nextPoint = new Point<int>(currentPoint.X, currentPoint.Y - 1);
                            break;
                        case Direction.West:
                            nextPoint = new Point<int>(currentPoint.X - 1, currentPoint.Y);
                            break;
                        case Direction.South:
                            nextPoint = new Point<int>(currentPoint.X, currentPoint.Y + 1);
                            break;
                    }
                    break;
                case TurnDirection.Right:
                    switch (currentDirection)
                    {
                        case Direction.East:
                            nextPoint = new Point<int>(currentPoint.X, currentPoint.Y);
                            break;
                        case Direction.North:
                            nextPoint = new Point<int>(currentPoint.X, currentPoint.Y);
                            break;
                        case Direction.West:
                            nextPoint = new Point<int>(currentPoint.X, currentPoint.Y);
                            break;
                        case Direction.South:
                            nextPoint = new Point<int>(currentPoint.X, currentPoint.Y);
                            break;
                    }
                    break;
            }
            return nextPoint;
        }

        /// <summary>
        /// Keeps the edge label paired with the direction: West with South, North with East, East
        /// with North and South with West. Example: East edge travelling North, turning left, gives
        /// South edge travelling West. Going straight keeps the label.
        /// </summary>
        private static Edge nextEdge(Edge currentEdge, Direction currentDirection, TurnDirection turnDirection)
        {
            var nextEdge = currentEdge;

            if (turnDirection == TurnDirection.Straight) return nextEdge;

            switch (currentEdge)
            {
                case Edge.West:
                    if (currentDirection == Direction.South)
                    {
                        switch (turnDirection)
                        {
                            case TurnDirection.Left:
                                nextEdge = Edge.North;
                                break;
                            case TurnDirection.Right:
                                nextEdge = Edge.South;
                                break;
                        }
                    }
                    else
                    {
                        // Any other pairing only prints a message and returns the edge unchanged.
                        Console.WriteLine("Can only go south on a western edge");
                    }
                    break;
                case Edge.North:
                    if (currentDirection == Direction.East)
                    {
                        switch (turnDirection)
                        {
                            case TurnDirection.Left:
                                nextEdge = Edge.East;
                                break;
                            case TurnDirection.Right:
                                nextEdge = Edge.West;
                                break;
                        }
                    }
                    else
                    {
                        Console.WriteLine("Can only go east on a northern edge");
                    }
                    break;
                case Edge.East:
                    if (currentDirection == Direction.North)
                    {
                        switch (turnDirection)
                        {
                            case TurnDirection.Left:
                                nextEdge = Edge.South;
                                break;
                            case TurnDirection.Right:
                                nextEdge = Edge.North;
                                break;
                        }
                    }
                    else
                    {
                        Console.WriteLine("Can only go north on a eastern edge");
                    }
                    break;
                case Edge.South:
                    if (currentDirection == Direction.West)
                    {
                        switch (turnDirection)
                        {
                            case TurnDirection.Left:
                                nextEdge = Edge.West;
                                break;
                            case TurnDirection.Right:
                                nextEdge = Edge.East;
                                break;
                        }
                    }
                    else
                    {
                        Console.WriteLine("Can only go west on a southern edge");
                    }
                    break;
            }

            return nextEdge;
        }

        /// <summary>
        /// A left turn rotates counter-clockwise through East, North, West and South; a right turn
        /// goes the other way. Straight keeps the direction.
        /// </summary>
        private static Direction nextDirection(Direction currentDirection, TurnDirection turnDirection)
        {
            var nextDirection = currentDirection;

            if (turnDirection == TurnDirection.Straight) return nextDirection;

            switch (currentDirection)
            {
                case Direction.East:
                    switch (turnDirection)
                    {
                        case TurnDirection.Left:
                            nextDirection = Direction.North;
                            break;
                        case TurnDirection.Right:
                            nextDirection = Direction.South;
                            break;
                    }
                    break;
                case Direction.North:
                    switch (turnDirection)
                    {
                        case TurnDirection.Left:
                            nextDirection = Direction.West;
                            break;
                        case TurnDirection.Right:
                            nextDirection = Direction.East;
                            break;
                    }
                    break;
                case Direction.West:
                    switch (turnDirection)
                    {
                        case TurnDirection.Left:
                            nextDirection = Direction.South;
                            break;
                        case TurnDirection.Right:
                            nextDirection = Direction.North;
                            break;
                    }
                    break;
                case Direction.South:
                    switch (turnDirection)
                    {
                        case TurnDirection.Left:
                            nextDirection = Direction.East;
                            break;
                        case TurnDirection.Right:
                            nextDirection = Direction.West;
                            break;
                    }
                    break;
            }

            return nextDirection;
        }

        /// <summary>
        /// Each step adds one pixel side, offset 0.5 from the pixel centre, and the travel
        /// direction alone picks the side: North uses the west side, East the north side, South the
        /// east side and West the south side. Example: the pixel (2,3) yields (1.5,3.5), (1.5,2.5),
        /// (2.5,2.5), (2.5,3.5), (1.5,3.5), which is five points with the first repeated. Collinear
        /// vertices are kept, one per pixel side.
        /// </summary>
        public static List<Point> GetRingFromDirectionalEdges(List<DirectionalEdge> edgeList)
        {
            var res = new List<Point>();

            foreach (var edge in edgeList)
            {
                var firstPt = new Point();
                var secondPt = new Point();

                var p = edge.PixelCenter;
                switch (edge.TravelDirection)
                {
                    case Direction.East:
                        firstPt = new Point(p.X - 0.5, p.Y - 0.5);
                        secondPt = new Point(p.X + 0.5, p.Y - 0.5);
                        break;
                    case Direction.North:
                        firstPt = new Point(p.X - 0.5, p.Y + 0.5);
                        secondPt = new Point(p.X - 0.5, p.Y - 0.5);
                        break;
                    case Direction.West:
                        firstPt = new Point(p.X + 0.5, p.Y + 0.5);
                        secondPt = new Point(p.X - 0.5, p.Y + 0.5);
                        break;
                    case Direction.South:
                        firstPt = new Point(p.X + 0.5, p.Y - 0.5);
                        secondPt = new Point(p.X + 0.5, p.Y + 0.5);
                        break;
                }

                // Consecutive steps share an endpoint, so after the first step only the far end is
                // appended; otherwise every corner would appear twice.
                if (res.Count == 0)
                {
                    res.Add(firstPt);
                    res.Add(secondPt);
                }
                else
                {
                    res.Add(secondPt);
                }
            }

            return res;
        }

        /// <summary>
        /// Builds new polygons rather than changing the inputs. The outer ring carries over Id and
        /// Value, while inner rings are copied as coordinates only.
        /// </summary>
        public static List<Shapes2DHelper.Polygon> ConvertGridCoordsToReal<T>(T rasterStore, List<Shapes2DHelper.Polygon> polygons) where T : RasterStore, new()
        {
            List<Shapes2DHelper.Polygon> polys;

            try
            {
                polys = new List<Shapes2DHelper.Polygon>();

                for (var i = 0; i < polygons.Count; i++)
                {
                    var pg = new Shapes2DHelper.Polygon(convertGridIndicesToRealCoords(polygons[i].PolyCoords, rasterStore)) { Id = polygons[i].Id, Value = polygons[i].Value };

                    foreach (var inr in polygons[i].InnerRings)
                    {
                        pg.AddInnerRing(new Shapes2DHelper.Polygon(convertGridIndicesToRealCoords(inr.PolyCoords, rasterStore)));
                    }

                    polys.Add(pg);
                }
            }
            catch (Exception ex)
            {
                CommonLib.Telemetry.TrackException(ex);
                throw new Exception("Error converting vectorized zone coordinates." + Environment.NewLine + ex.Message, ex);
            }

            return (polys);
        }

        private static List<Point> convertGridIndicesToRealCoords<T>(List<Point> coords, T rasterStore) where T : RasterStore, new()
        {
            var polyCoords = new List<Point>();
            foreach (var coord in coords)
            {
                // Column index c maps to its cell centre, so the 0.5 offsets fall on cell edges.
                // Example: Envelope.X = 100, CellWidth = 10 and coord.X = 1.5 give 100 + 5 + 15 =
                // 120. Y is flipped so that row 0 sits nearest Envelope.Y + Height and larger rows
                // go lower; coord.Y = -0.5 maps exactly to Envelope.Y + Height.
                var pt = new Point(rasterStore.Envelope.X + rasterStore.CellWidth / 2.0 + coord.X * rasterStore.CellWidth,
                    rasterStore.Envelope.Y + rasterStore.Envelope.Height - rasterStore.CellHeight / 2.0 - coord.Y * rasterStore.CellHeight);
                polyCoords.Add(pt);
            }

            return polyCoords;
        }
    }
}
