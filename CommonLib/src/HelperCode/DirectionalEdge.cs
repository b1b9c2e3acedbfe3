/*
 * Holds a pixel center, one of its edges and a travel direction, all of which can be changed after
 * construction.
 */
namespace CommonLib.HelperCode {
    public class DirectionalEdge {
        public DirectionalEdge(Point<int> center, Edge edge, Direction direction) {
            PixelCenter = center;
            PixelEdge = edge;
            TravelDirection = direction;
        }

        public Point<int> PixelCenter { get; set; }

        public Edge PixelEdge { get; set; }

        public Direction TravelDirection { get; set; }
    }
}
