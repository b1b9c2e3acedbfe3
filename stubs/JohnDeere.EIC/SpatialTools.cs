// Stand-in for the in-cab display data SDK (JohnDeere.EIC.SpatialTools) written for this project: shape
// layers as plain data (shapes of parts of points, with shape, part and point cursors) and spatial value
// columns holding one value per shape. A layer read back from a file starts with its cursors on the first
// shape, part and point.
using System;
using System.Collections.Generic;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.RepresentationSystem;
using JohnDeere.UnitSystem;

namespace JohnDeere.EIC.SpatialTools.Interfaces
{
    public enum ShapeType
    {
        Point,
        Polyline
    }

    public interface ISpatialShapeLayer
    {
        long ShapeCount { get; }
        IShape CurrentShape { get; }
        void ResetShapeCursor();
        bool MoveToNextShape();
    }

    public interface IShape
    {
        int PartCount { get; }
        ShapeType ShapeType { get; }
        IPart CurrentPart { get; }
        void ResetPartCursor();
        bool MoveToNextPart();
        IPart NewPart();
    }

    public interface IPart
    {
        IPoint CurrentPoint { get; }
        void ResetPointCursor();
        bool MoveToNextPoint();
        IPoint NewPoint();
    }

    public interface IPoint
    {
        VariableNumber X { get; }
        VariableNumber Y { get; }
        void SetXY(double x, double y);
    }

    public interface ISpatialValueDouble
    {
        double Value { get; set; }
    }

    public interface ISpatialValueByteArray
    {
        byte[] Value { get; set; }
    }

    public interface ISpatialValueByte
    {
        byte Value { get; }
    }

    public interface ISpatialValueInt
    {
        int Value { get; }
    }

    public interface ISpatialValueRepresentationNumber
    {
        VariableNumber Value { get; set; }
        VariableNumber Number { get; }
    }

    public interface ISpatialValueDefinedType
    {
        DefinedTypeValue Value { get; set; }
    }
}

namespace JohnDeere.EIC.SpatialTools
{
    public class GeographicProjection
    {
    }

    public abstract class DefShapeLayerBase : ISpatialShapeLayer
    {
        readonly List<DefShape> _shapes = new List<DefShape>();
        readonly UnitOfMeasure _xUnit, _yUnit;
        readonly ShapeType _shapeType;
        [NonSerialized] int _shapeCursor;

        private protected DefShapeLayerBase(UnitOfMeasure xUnit, UnitOfMeasure yUnit, ShapeType shapeType)
        {
            _xUnit = xUnit;
            _yUnit = yUnit;
            _shapeType = shapeType;
        }

        public GeographicProjection SourceProjection { get; set; }
        public long ShapeCount => _shapes.Count;
        public IShape CurrentShape => _shapeCursor >= 0 && _shapeCursor < _shapes.Count ? _shapes[_shapeCursor] : null;
        internal int ShapeCursor => _shapeCursor;

        public void ResetShapeCursor() => _shapeCursor = -1;

        public bool MoveToNextShape()
        {
            if (_shapeCursor < _shapes.Count)
                _shapeCursor++;
            if (_shapeCursor >= _shapes.Count)
                return false;
            _shapes[_shapeCursor].PartCursor = 0;
            return true;
        }

        public IShape NewShape()
        {
            _shapes.Add(new DefShape(_shapeType, _xUnit, _yUnit));
            _shapeCursor = _shapes.Count - 1;
            return _shapes[_shapeCursor];
        }

        public ISpatialValueDouble AddSpatialValueDouble() => new SpatialValueDouble(this);
        public ISpatialValueByteArray AddSpatialvalueByteArray() => new SpatialValueByteArray(this);
        public ISpatialValueDefinedType AddSpatialValueDefinedType(DefinedRepresentation representation) => new SpatialValueDefinedType(this, representation);

        public ISpatialValueRepresentationNumber AddSpatialValueRepresentationNumber(VariableRepresentation representation, UnitOfMeasure sourceUnit, UnitOfMeasure targetUnit) =>
            new SpatialValueRepresentationNumber(this, representation, sourceUnit, targetUnit);
    }

    public class DefPointShapeLayer : DefShapeLayerBase
    {
        public DefPointShapeLayer(UnitOfMeasure xUnit, UnitOfMeasure yUnit) : base(xUnit, yUnit, ShapeType.Point)
        {
        }
    }

    public class DefLineShapeLayer : DefShapeLayerBase
    {
        public DefLineShapeLayer(UnitOfMeasure xUnit, UnitOfMeasure yUnit) : base(xUnit, yUnit, ShapeType.Polyline)
        {
        }
    }

    public class DefPointStandAlone : IPoint
    {
        readonly UnitOfMeasure _xUnit, _yUnit;
        double _x, _y;

        internal DefPointStandAlone(UnitOfMeasure xUnit, UnitOfMeasure yUnit)
        {
            _xUnit = xUnit;
            _yUnit = yUnit;
        }

        public VariableNumber X => new VariableNumber("vrLongitude", new BaseNumber(_x, _xUnit));
        public VariableNumber Y => new VariableNumber("vrLatitude", new BaseNumber(_y, _yUnit));

        public void SetXY(double x, double y)
        {
            _x = x;
            _y = y;
        }
    }

    class DefShape : IShape
    {
        readonly List<DefPart> _parts = new List<DefPart>();
        readonly UnitOfMeasure _xUnit, _yUnit;
        [NonSerialized] internal int PartCursor;

        internal DefShape(ShapeType shapeType, UnitOfMeasure xUnit, UnitOfMeasure yUnit)
        {
            ShapeType = shapeType;
            _xUnit = xUnit;
            _yUnit = yUnit;
        }

        public ShapeType ShapeType { get; }
        public int PartCount => _parts.Count;
        public IPart CurrentPart => PartCursor >= 0 && PartCursor < _parts.Count ? _parts[PartCursor] : null;

        public void ResetPartCursor() => PartCursor = -1;

        public bool MoveToNextPart()
        {
            if (PartCursor < _parts.Count)
                PartCursor++;
            if (PartCursor >= _parts.Count)
                return false;
            _parts[PartCursor].PointCursor = 0;
            return true;
        }

        public IPart NewPart()
        {
            _parts.Add(new DefPart(_xUnit, _yUnit));
            PartCursor = _parts.Count - 1;
            return _parts[PartCursor];
        }
    }

    class DefPart : IPart
    {
        readonly List<DefPointStandAlone> _points = new List<DefPointStandAlone>();
        readonly UnitOfMeasure _xUnit, _yUnit;
        [NonSerialized] internal int PointCursor;

        internal DefPart(UnitOfMeasure xUnit, UnitOfMeasure yUnit)
        {
            _xUnit = xUnit;
            _yUnit = yUnit;
        }

        public IPoint CurrentPoint => PointCursor >= 0 && PointCursor < _points.Count ? _points[PointCursor] : null;

        public void ResetPointCursor() => PointCursor = -1;

        public bool MoveToNextPoint()
        {
            if (PointCursor < _points.Count)
                PointCursor++;
            return PointCursor < _points.Count;
        }

        public IPoint NewPoint()
        {
            _points.Add(new DefPointStandAlone(_xUnit, _yUnit));
            PointCursor = _points.Count - 1;
            return _points[PointCursor];
        }
    }

    /// <summary>A column of a shape layer: one value per shape, set and read at the layer's current shape.</summary>
    class SpatialValue<T>
    {
        readonly DefShapeLayerBase _layer;
        readonly Dictionary<int, T> _values = new Dictionary<int, T>();

        internal SpatialValue(DefShapeLayerBase layer)
        {
            _layer = layer;
        }

        public T Value
        {
            get => _values.TryGetValue(_layer.ShapeCursor, out var value) ? value : default(T);
            set => _values[_layer.ShapeCursor] = value;
        }
    }

    class SpatialValueDouble : SpatialValue<double>, ISpatialValueDouble
    {
        internal SpatialValueDouble(DefShapeLayerBase layer) : base(layer)
        {
        }
    }

    class SpatialValueByteArray : SpatialValue<byte[]>, ISpatialValueByteArray
    {
        internal SpatialValueByteArray(DefShapeLayerBase layer) : base(layer)
        {
        }
    }

    class SpatialValueDefinedType : SpatialValue<DefinedTypeValue>, ISpatialValueDefinedType
    {
        readonly DefinedRepresentation _representation;

        internal SpatialValueDefinedType(DefShapeLayerBase layer, DefinedRepresentation representation) : base(layer)
        {
            _representation = representation;
        }
    }

    class SpatialValueRepresentationNumber : SpatialValue<VariableNumber>, ISpatialValueRepresentationNumber
    {
        readonly VariableRepresentation _representation;
        readonly UnitOfMeasure _sourceUnit, _targetUnit;

        internal SpatialValueRepresentationNumber(DefShapeLayerBase layer, VariableRepresentation representation, UnitOfMeasure sourceUnit, UnitOfMeasure targetUnit) : base(layer)
        {
            _representation = representation;
            _sourceUnit = sourceUnit;
            _targetUnit = targetUnit;
        }

        public VariableNumber Number => Value;
    }
}
