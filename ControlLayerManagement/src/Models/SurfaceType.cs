/*
 * Tags each layer with the kind of surface or result it holds, from original and design surfaces
 * through analysis outputs such as slope, aspect, flow and wetness to tool results and contours.
 * The values are explicit and consecutive from 0, with Unknown as the zero default, so reordering
 * the members would not change any stored number.
 */
namespace ControlLayerManagement.Models
{
    /// <summary>
    /// Layer detail type
    /// </summary>
    public enum SurfaceType
    {
        Unknown = 0,
        OriginalSurface = 1,
        DesignSurface = 2,
        DifferenceSurface = 3,
        DepressionSurface = 4,
        WettingFrontSurface = 5,
        OverlaySurface = 6,
        WatershedSurface = 7,
        WetnessIndexSurface = 8,
        AspectSurface = 9,
        SlopeSurface = 10,
        HaulMap = 11,
        ElevationSet = 12,
        MinSurface = 13,
        MaxSurface = 14,
        BuildToDesignResult = 15,
        ElevationChangeResult = 16,
        BuildToDesignMessagesKml = 17,
        BuildToTargetElevationLayer = 18,
        BuildToProfileLayer = 19,
        AccumulatedFlow = 20,
        NumberOfPasses = 21,
        Warning = 22,
        DepthToRefusal = 23,
        Tomographic = 24,
        WheelTrack = 25,
        Zones = 26,
        Multislices = 27,
        Contours = 28,
        RasterToBase = 29,
        Extract = 30
    }
}
