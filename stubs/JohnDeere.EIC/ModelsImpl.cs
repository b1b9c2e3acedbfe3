// Stand-in for the in-cab display data SDK (JohnDeere.EIC.ModelsImpl) written for this project: plain-data
// implementations of the model interfaces, holding what the factories and callers set.
using System;
using System.Collections.Generic;
using System.Drawing;
using JohnDeere.EIC.Models.RCD.Displays.Common;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.RepresentationSystem;

namespace JohnDeere.EIC.ModelsImpl.DataModels
{
    class Setup : ISetup
    {
        public IList<IClient> Clients { get; set; } = new List<IClient>();
        public IList<IFarm> Farms { get; set; } = new List<IFarm>();
        public IList<IField> Fields { get; set; } = new List<IField>();
        public IList<IMachineType> MachineTypes { get; set; } = new List<IMachineType>();
        public IList<IImplementType> ImplementTypes { get; set; } = new List<IImplementType>();
        public IList<IMachine> Machines { get; set; } = new List<IMachine>();
        public IList<IImplement> Implements { get; set; } = new List<IImplement>();
    }

    class Client : IClient
    {
        public string Name { get; set; }
    }

    class Farm : IFarm
    {
        public string Name { get; set; }
        public IClient Client { get; set; }
    }

    class Field : IField
    {
        public Guid ID { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public IFarm Farm { get; set; }
        public VariableNumber Area { get; set; }
    }

    class MachineTypeItem : IMachineType
    {
        public MachineType Type { get; set; }
    }

    class ImplementTypeItem : IImplementType
    {
        public ImplementType Type { get; set; }
    }

    class Equipment : IMachine, IImplement
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public object EquipmentType { get; set; }
    }

    class Mbr : IMBR
    {
        public double South { get; set; }
        public double North { get; set; }
        public double West { get; set; }
        public double East { get; set; }
    }

    class SpatialPoint : ISpatialPoint
    {
        public VariableNumber Latitude { get; set; }
        public VariableNumber Longitude { get; set; }
    }

    class ABPoint : IAPoint, IBPoint
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    class TramLineAttribute : ITramLineAttribute
    {
        public int TramOffset { get; set; }
        public int TramSpacing { get; set; }
    }

    class ABLineSpatialProjection : IABLineSpatialProjection
    {
        public VariableNumber DistanceZone { get; set; }
        public ProjectionType ProjectionType { get; set; }
    }

    abstract class GuidanceItem
    {
        public Guid ID { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string FileName { get; set; }
        public DateTime LastModified { get; set; } = DateTime.Now;
        public IMBR Mbr { get; set; }
        public GeometryType GeometryType { get; set; }
        public DefinedTypeValue SignalType { get; set; }
        public VariableNumber Heading { get; set; }
        public VariableNumber EastShiftComponent { get; set; }
        public VariableNumber NorthShiftComponent { get; set; }
        public ISpatialShapeLayer ShapeLayer { get; set; }
    }

    class ABLine : GuidanceItem, IABLine
    {
        public bool Active { get; set; }
        public string SaveMethod { get; set; } = string.Empty;
        public IAPoint APoint { get; set; }
        public IBPoint BPoint { get; set; }
        public ITramLineAttribute TramLineAttribute { get; set; }
        public IABLineSpatialProjection SpatialProjection { get; set; }
    }

    class ABCurve : GuidanceItem, IABCurve
    {
        public int NumberOfSegments { get; set; }
        public ISpatialPoint APoint { get; set; }
        public ISpatialPoint BPoint { get; set; }
        public ITramLineAttribute TramLineAttribute { get; set; }
        public ISpatialValueDouble Slope { get; set; }
    }

    class CurvedTrackLine : GuidanceItem, ICurvedTrackLine
    {
        public ISpatialPoint RefPoint { get; set; }
        public ISpatialValueDouble Slope { get; set; }
    }

    class SwmTrackData : GuidanceItem, IDitchTrackData, ILeveeTrackData
    {
        public int NumberOfSegments { get; set; }
        public ISpatialPoint APoint { get; set; }
        public ISpatialPoint BPoint { get; set; }
    }

    abstract class SwmTrack : GuidanceItem
    {
        public ISpatialPoint RefPoint { get; set; }
        public ISpatialValueByteArray Slope { get; set; }
    }

    class DitchTrack : SwmTrack, IDitchTrack
    {
        public IList<IDitchTrackData> TrackData { get; set; } = new List<IDitchTrackData>();
    }

    class LeveeTrack : SwmTrack, ILeveeTrack
    {
        public IList<ILeveeTrackData> TrackData { get; set; } = new List<ILeveeTrackData>();
    }

    class LogChannel : ILogChannel
    {
        public string Name { get; set; }
        public string Units { get; set; }
        public IList<double> Values { get; } = new List<double>();
    }

    class Flag : IFlag
    {
        public string Name { get; set; }
    }

    class FlagSessionLayer : IFlagSessionLayer
    {
        public Guid FieldID { get; set; }
        public IMBR MBR { get; set; }
        public IFlag NamedFlag { get; set; }
        public ISpatialShapeLayer ShapeLayer { get; set; }
        public DateTime LastModified { get; set; } = DateTime.Now;
    }

    class ReferenceLayer : IReferenceLayer
    {
        public string Name { get; set; }
        public Guid FieldID { get; set; }
        public IMBR MBR { get; set; }
        public Bitmap AerialImage { get; set; }
    }

    class DitchData : IDitchData
    {
        public Guid ID { get; set; } = Guid.NewGuid();
        public Guid DitchTrackDataSetID { get; set; }
        public Guid DitchTrackID { get; set; }
        public IMBR Mbr { get; set; }
        public GeometryType GeometryType { get; set; }
        public DefinedTypeValue SignalType { get; set; }
        public ISpatialShapeLayer ShapeLayer { get; set; }
        public VariableRepresentationColumn ElevationColumn { get; set; }
        public ISpatialValueRepresentationNumber ElevationSpatialValue { get; set; }
        public DefinedTypeColumn SignalTypeColumn { get; set; }
        public ISpatialValueDefinedType SignalTypeSpatialValue { get; set; }
    }
}

namespace JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common
{
    public class DrainDesignType : IDrainDesign
    {
        internal DrainDesignType()
        {
        }

        public Guid ID { get; internal set; } = Guid.NewGuid();
        public Guid DitchDataID { get; internal set; }
        public Guid DitchTrackDataSetID { get; internal set; }
        public Guid DitchTrackID { get; set; }
        internal IMBR Mbr { get; set; }
        public GeometryType GeometryType { get; set; }
        public DefinedTypeValue SignalType { get; set; }
        public DefinedTypeValue DrainType { get; internal set; }
        public VariableNumber EquipmentWidth { get; internal set; }
        public VariableNumber CutVolume { get; internal set; }
        public VariableNumber LinearFitDrainOffset { get; set; }
        public VariableNumber LinearFitDrainSlope { get; set; }
        public VariableNumber MinBestFitDrainCutDepth { get; set; }
        public VariableNumber MaxBestFitDrainCutDepth { get; set; }
        public VariableNumber MinBestFitDrainSlope { get; set; }
        public VariableNumber MaxBestFitDrainSlope { get; set; }
        public ISpatialShapeLayer ShapeLayer { get; set; }
        public VariableRepresentationColumn ElevationColumn { get; set; }
        public ISpatialValueRepresentationNumber ElevationSpatialValue { get; set; }
        public DefinedTypeColumn SignalTypeColumn { get; set; }
        public ISpatialValueDefinedType SignalTypeSpatialValue { get; set; }
    }
}
