using System.Collections.Generic;
using System.Windows;
using ControlLayerManagement.Models;
using VectorStructures.Boundaries;

namespace ControlLayerManagement.Models
{
    /// <summary>
    /// Used as a memento object to allow undo statements
    /// </summary>
    public class GeometryState
    {
        /// <summary>
        /// Polygons and boundaries index into Vertices, so these lists must be stored and restored
        /// together to stay consistent.
        /// </summary>
        public List<Point> Vertices;
        /// <summary>
        /// Store clones rather than live references, or later edits will change the saved state.
        /// </summary>
        public List<RegionPolygon> Polygons;
        public List<SingleBoundary> Boundaries;
        public List<int> FeatureIndices;
        public List<double?> Values;
    }
}
