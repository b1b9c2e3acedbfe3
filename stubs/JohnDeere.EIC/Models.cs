// Stand-in for the in-cab display data SDK (JohnDeere.EIC.Models) written for this project: the enums
// and the interfaces of setup, guidance, surface water and logged-data objects, with only the members the
// project uses. The factories in JohnDeere.EIC.ModelsImpl.Factories make plain-data implementations of them.
using System;
using System.Collections.Generic;
using System.Drawing;
using JohnDeere.EIC.Models.RCD.Displays.Common;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.RepresentationSystem;
using JohnDeere.UnitSystem;

namespace JohnDeere.EIC.Models.RCD.Enums
{
    public enum TargetStreamType
    {
        Setup,
        ABTrackStream,
        ABCurveStream,
        FlagStream,
        GuidancePatternExportStream,
        GuidancePatternActiveStream,
        ABCurvesActiveStream,
        SurfaceWaterManagementStream,
        LoggedDataStream
    }

    public enum GeometryType
    {
        Line,
        Polyline
    }

    public enum DtiSignalType
    {
        dtiSignalTypeUnknown
    }

    public enum ProjectionType
    {
        LatLon,
        Spherical
    }

    public enum MachineType
    {
        Tractor
    }

    public enum ImplementType
    {
        Plow
    }

    public enum BoundaryColumnType
    {
        PolygonType
    }

    public enum SpatialLayerType
    {
        Shape
    }
}

namespace JohnDeere.EIC.Models.RCD.Log
{
    /// <summary>Data logged in a field: the stream's alias and its channels of logged values.</summary>
    public interface ILogStream : IRcdStream
    {
        IField Field { get; }
        string Alias { get; }
        IList<ILogChannel> Channels { get; }
    }

    /// <summary>One logged quantity: its name, its unit and one value per logged record.</summary>
    public interface ILogChannel
    {
        string Name { get; }
        string Units { get; }
        IList<double> Values { get; }
    }

    public class EquipmentDynamicsInfo
    {
    }
}

namespace JohnDeere.EIC.Models.RCD.Setup
{
    public interface ISetup
    {
        IList<IClient> Clients { get; set; }
        IList<IFarm> Farms { get; set; }
        IList<IField> Fields { get; set; }
        IList<IMachineType> MachineTypes { get; set; }
        IList<IImplementType> ImplementTypes { get; set; }
        IList<IMachine> Machines { get; set; }
        IList<IImplement> Implements { get; set; }
    }

    public interface IClient
    {
        string Name { get; }
    }

    public interface IFarm
    {
        string Name { get; }
        IClient Client { get; }
    }

    public interface IField
    {
        Guid ID { get; }
        string Name { get; }
        IFarm Farm { get; }
    }

    public interface IMachineType
    {
    }

    public interface IMachine
    {
    }

    public interface IImplementType
    {
    }

    public interface IImplement
    {
    }
}

namespace JohnDeere.EIC.Models.RCD.Spatial
{
    public interface IMBR
    {
        double West { get; }
        double South { get; }
    }

    public interface ISpatialPoint
    {
        VariableNumber Latitude { get; }
        VariableNumber Longitude { get; }
    }

    public interface IAPoint
    {
        double Latitude { get; }
        double Longitude { get; }
    }

    public interface IBPoint
    {
        double Latitude { get; }
        double Longitude { get; }
    }

    public interface ITramLineAttribute
    {
        int TramOffset { get; }
        int TramSpacing { get; }
    }

    public interface IABLineSpatialProjection
    {
    }

    public interface IABLine
    {
        string Name { get; }
        bool Active { get; }
        string SaveMethod { get; }
        IAPoint APoint { get; }
        IBPoint BPoint { get; }
        VariableNumber Heading { get; }
        VariableNumber EastShiftComponent { get; }
        VariableNumber NorthShiftComponent { get; }
        DateTime LastModified { get; }
        ITramLineAttribute TramLineAttribute { get; set; }
        IABLineSpatialProjection SpatialProjection { get; set; }
    }

    public interface IABCurve
    {
        string Name { get; }
        string FileName { get; }
        GeometryType GeometryType { get; set; }
        DefinedTypeValue SignalType { get; set; }
        int NumberOfSegments { get; set; }
        ISpatialPoint APoint { get; }
        ISpatialPoint BPoint { get; }
        VariableNumber Heading { get; }
        VariableNumber EastShiftComponent { get; }
        VariableNumber NorthShiftComponent { get; }
        DateTime LastModified { get; }
        ITramLineAttribute TramLineAttribute { get; set; }
        ISpatialShapeLayer ShapeLayer { get; set; }
        ISpatialValueDouble Slope { get; set; }
    }

    public interface ICurvedTrackLine
    {
        string Name { get; }
        string FileName { get; }
        GeometryType GeometryType { get; set; }
        DefinedTypeValue SignalType { get; set; }
        ISpatialPoint RefPoint { get; }
        VariableNumber EastShiftComponent { get; }
        VariableNumber NorthShiftComponent { get; }
        DateTime LastModified { get; }
        ISpatialShapeLayer ShapeLayer { get; set; }
        ISpatialValueDouble Slope { get; set; }
    }

    public interface ICircleTrack
    {
    }

    public interface IFlag
    {
        string Name { get; }
    }

    public interface IFlagSessionLayer
    {
        IFlag NamedFlag { get; set; }
        ISpatialShapeLayer ShapeLayer { get; set; }
        IMBR MBR { get; }
        DateTime LastModified { get; }
    }

    public interface IReferenceLayer
    {
        Bitmap AerialImage { get; set; }
    }

    public interface IDitchTrackData
    {
        Guid ID { get; }
        string Name { get; }
        int NumberOfSegments { get; set; }
        ISpatialPoint APoint { get; }
        ISpatialPoint BPoint { get; }
        VariableNumber Heading { get; }
        VariableNumber EastShiftComponent { get; }
        VariableNumber NorthShiftComponent { get; }
        DefinedTypeValue SignalType { get; set; }
    }

    public interface ILeveeTrackData
    {
        string Name { get; }
        int NumberOfSegments { get; set; }
        ISpatialPoint APoint { get; }
        ISpatialPoint BPoint { get; }
        VariableNumber Heading { get; }
        VariableNumber EastShiftComponent { get; }
        VariableNumber NorthShiftComponent { get; }
        DefinedTypeValue SignalType { get; set; }
    }

    public interface IDitchTrack
    {
        Guid ID { get; }
        DateTime LastModified { get; }
        string FileName { get; }
        ISpatialPoint RefPoint { get; }
        GeometryType GeometryType { get; set; }
        DefinedTypeValue SignalType { get; set; }
        ISpatialShapeLayer ShapeLayer { get; set; }
        ISpatialValueByteArray Slope { get; set; }
        IList<IDitchTrackData> TrackData { get; set; }
    }

    public interface ILeveeTrack
    {
        DateTime LastModified { get; }
        string FileName { get; }
        ISpatialPoint RefPoint { get; }
        GeometryType GeometryType { get; set; }
        DefinedTypeValue SignalType { get; set; }
        ISpatialShapeLayer ShapeLayer { get; set; }
        ISpatialValueByteArray Slope { get; set; }
        IList<ILeveeTrackData> TrackData { get; set; }
    }

    public interface ISpatialLayer
    {
        SpatialLayerType SpatialLayerType { get; }
        UnitOfMeasure TargetUnitOfMeasure { get; }
    }

    public interface ISurveyData
    {
        ISpatialShapeLayer ShapeLayer { get; }
        GeometryType GeometryType { get; }
        DefinedTypeValue SignalType { get; }
        ISpatialLayer SpatialLayer { get; }
        ISpatialValueRepresentationNumber ElevationSpatialValue { get; }
        ISpatialValueByte ElevationQualitySpatialValue { get; }
    }

    public interface IBoundary
    {
        ISpatialShapeLayer ShapeLayer { get; }
        IDictionary<BoundaryColumnType, ISpatialValueInt> SpatialColumns { get; }
    }
}

namespace JohnDeere.EIC.Models.RCD.Displays.Common
{
    public interface IDitchData
    {
        Guid ID { get; }
        Guid DitchTrackDataSetID { get; }
        Guid DitchTrackID { get; }
        GeometryType GeometryType { get; set; }
        DefinedTypeValue SignalType { get; set; }
        ISpatialShapeLayer ShapeLayer { get; set; }
        VariableRepresentationColumn ElevationColumn { get; set; }
        ISpatialValueRepresentationNumber ElevationSpatialValue { get; set; }
        DefinedTypeColumn SignalTypeColumn { get; set; }
        ISpatialValueDefinedType SignalTypeSpatialValue { get; set; }
    }

    public interface IDrainDesign
    {
        Guid DitchTrackID { get; set; }
        GeometryType GeometryType { get; set; }
        DefinedTypeValue SignalType { get; set; }
        VariableNumber MinBestFitDrainCutDepth { get; set; }
        VariableNumber MaxBestFitDrainCutDepth { get; set; }
        VariableNumber MinBestFitDrainSlope { get; set; }
        VariableNumber MaxBestFitDrainSlope { get; set; }
        ISpatialShapeLayer ShapeLayer { get; set; }
        VariableRepresentationColumn ElevationColumn { get; set; }
        ISpatialValueRepresentationNumber ElevationSpatialValue { get; set; }
        DefinedTypeColumn SignalTypeColumn { get; set; }
        ISpatialValueDefinedType SignalTypeSpatialValue { get; set; }
    }
}

namespace JohnDeere.EIC.Models.RCD
{
    public interface IExport
    {
        void Export();
    }

    public interface IRcdStream : IExport, IDisposable
    {
        TargetStreamType Type { get; }
        ISetup Setup { get; }
        void Import();
        void Release();
    }

    public interface ISetupStream : IRcdStream
    {
        new ISetup Setup { get; set; }
    }

    public interface IFieldFlagStream : IRcdStream
    {
        IField Field { get; }
        string Alias { get; }
        IList<IFlagSessionLayer> FlagSessionLayers { get; }
    }

    public interface IFieldImportExportStream : IRcdStream
    {
        IField Field { get; }
        IList<IABLine> ABLines { get; set; }
        IList<ICircleTrack> CircleTracks { get; }
        IList<ICurvedTrackLine> CurvedTrackLines { get; set; }
        IBoundary Boundary { get; }
        IList<IReferenceLayer> ReferenceLayers { get; set; }
    }

    public interface IFieldABCurveStream : IRcdStream
    {
        IField Field { get; }
        IList<IABCurve> ABCurves { get; set; }
    }

    public interface IGlobalABCurveStream : IRcdStream
    {
        IList<IABCurve> ABCurves { get; }
    }

    public interface IGlobalStream : IRcdStream
    {
        IList<IABLine> ABLines { get; }
        IList<ICircleTrack> CircleTracks { get; }
        IList<ICurvedTrackLine> CurvedTrackLines { get; }
    }

    public interface ISurfaceWaterManagementStream : IRcdStream
    {
        IDitchTrack DitchTrack { get; set; }
        ILeveeTrack LeveeTrack { get; set; }
        IList<IDitchData> DitchData { get; }
        IList<IDrainDesign> DrainDesign { get; }
        object BenchmarkElevationData { get; }
        ISurveyData SurveyData { get; }
    }
}
