/*
 * Holds the working data for one part during a plane-of-best-fit run: its source and cloned
 * elevation layers, the fitted layer, the part's area, three slope angle and slope pairs, its
 * boundary and region geometry, and two status flags.
 */
using ControlLayerManagement.Models;

namespace ControlPlaneOfBestFit
{
    public class PlaneFitPartInfo
    {
        public ElevationLayerVariables OriginalPartLayerClone = null;
        public ElevationLayerVariables SourcePartLayer = null;
        public double SourcePartArea = 0;
        public ElevationLayerVariables BestFitLayer = null;

        /// <summary>
        /// Each slope pair starts as NaN, so a value that was never set stays NaN.
        /// </summary>
        public double PrimarySlopeAngle = double.NaN;
        public double PrimarySlope = double.NaN;

        public double SecondarySlopeAngle = double.NaN;
        public double SecondarySlope = double.NaN;

        public double MaximumSlopeAngle = double.NaN;
        public double MaximumSlope = double.NaN;

        public GeometryLayerVariables BoundaryLayer = null;
        public GeometryLayerVariables RegionLayer = null;

        public RegionPolygon RegionPart = null;

        /// <summary>
        /// A new part starts marked as best and not as unchanged.
        /// </summary>
        public bool Best = true;
        public bool Unchanged = false;
    }

}
