namespace OptimisationHelpers
{
    /// <summary>
    /// Limits for balancing a drain profile sampled at PointsCount evenly spaced points over DrainLengthM. Slopes
    /// are the fall in per cent along the drain; CutFillRatio is total cut over total fill.
    /// </summary>
    public class DrainBalanceLimits
    {
        public enum LengthTypes
        {
            metric
        }

        public int PointsCount { get; set; }
        public double DrainLengthM { get; set; }
        public double MinSlopePerCent { get; set; }
        public double MaxSlopePerCent { get; set; }
        public double CutFillRatio { get; set; } = 1;
        public LengthTypes LengthType { get; set; }
        public double? MinStartElevationM { get; set; }
        public double? MaxStartElevationM { get; set; }
        public double? MinEndElevationM { get; set; }
        public double? MaxEndElevationM { get; set; }
    }

    /// <summary>
    /// Limits for a drain dug as near OptimumDepthM below the ground as its slope limits allow. Slopes are the fall
    /// in per cent along the drain. EndAtDepthM and DistanceToEndDepthM describe the end ramp that the caller lays
    /// over the solved profile.
    /// </summary>
    public class DrainOptimizerLimits
    {
        public double? MinDepthM { get; set; }
        public double OptimumDepthM { get; set; }
        public double? EndAtDepthM { get; set; }
        public double DistanceToEndDepthM { get; set; }
        public double MinSlopePerCent { get; set; }
        public double MaxSlopePerCent { get; set; }
        public double? MaxSlopeChangePercentPerMeter { get; set; }
    }
}
