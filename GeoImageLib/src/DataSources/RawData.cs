using System;
using System.Collections.Generic;
using System.Linq;
using GeoImageLib.CoordinateTransform;

namespace GeoImageLib.DataSources
{
    /// <summary>
    /// Holder for in-memory shapefile data.  Useable as a drawing source.
    /// </summary>
    public class RawData : IDataSource, IDisposable
    {
        public const ShapeType DEFAULT_SHAPE_TYPE = ShapeType.Line;

        private Extent _extent;
        private readonly Extent _originalExtent;
        private int _currentShapeIndex;
        private ICoordinateTransform _transform;

        #region Public Properties

        public ShapeType ShapeType { get; set; }

        /// <summary>
        /// The transformed bounds are always computed from the untransformed ones, so changing
        /// transforms never compounds. A transformed Extent is a snapshot that is rebuilt only when
        /// this property is set. Setting null hands out the original bounds object itself.
        /// </summary>
        public ICoordinateTransform CoordinateTransform
        {
            get => _transform;
            set
            {
                _transform = value;
                if (_transform == null)
                {
                    _extent = _originalExtent;
                    return;
                }
                _extent = _originalExtent.Transform(_transform);
            }
        }

        /// <summary>
        /// Without a transform, the copy is taken on the first read. Features added after that read
        /// are not in it.
        /// </summary>
        public Extent Extent => _extent ?? (_extent = new Extent(_originalExtent));

        public readonly List<Feature> Features;

        #endregion Public Properties

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the RawData class.
        /// </summary>
        /// <param name="shapeType">The type of shape represented in the inner list.</param>
        public RawData(ShapeType shapeType)
        {
            // Starts uninitialized, so the first point of the first feature sets the bounds.
            _originalExtent = new Extent();
            ShapeType = shapeType;
            Features = new List<Feature>();
        }

        /// <summary>
        /// Initializes a new instance of the RawData class.
        /// </summary>
        public RawData()
            : this(ShapeType.Line) { }

        /// <summary>
        /// Initializes a new instance of the RawData class.
        /// </summary>
        /// <param name="shape">The shape as an array of doubles.</param>
        /// <param name="shapeType">The type of shape represented in the inner list.</param>
        public RawData(double[] shape, ShapeType shapeType)
            : this(shapeType)
        {
            AddFeature(shape, shapeType);
        }

        /// <summary>
        /// Initializes a new instance of the RawData class.
        /// </summary>
        /// <param name="shapes">The list of shapes as double arrays.</param>
        /// <param name="shapeType">The type of shape represented in the inner list.</param>
        public RawData(List<double[]> shapes, ShapeType shapeType)
            : this(shapeType)
        {
            if (shapes == null)
                throw new ArgumentException("Shapes cannot be null.", nameof(shapes));
            Features = new List<Feature>();
            // Each array becomes its own single-part feature.
            foreach (var shape in shapes)
                AddFeature(shape, shapeType);
        }

        /// <summary>
        /// Initializes a new instance of the RawData class.
        /// </summary>
        /// <param name="shapes">The list of shapes as lists of double arrays.</param>
        /// <param name="shapeType">The type of shape represented in the inner list.</param>
        public RawData(List<List<double[]>> shapes, ShapeType shapeType)
            : this(shapeType)
        {
            if (shapes == null)
                throw new ArgumentException("Shapes cannot be null.", nameof(shapes));
            // Each inner list becomes one multi-part feature with no symbology.
            foreach (var shape in shapes)
            {
                var feature = new Feature(shape, shapeType, null);
                Features.Add(feature);
                _originalExtent.Include(feature);
            }
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Adds a feature to this dataset.
        /// </summary>
        /// <param name="shape">The shape to be added.</param>
        /// <param name="shapeType">The shape's type.</param>
        public void AddFeature(double[] shape, ShapeType shapeType)
        {
            AddFeature(shape, shapeType, null);
        }

        /// <summary>
        /// Adds a feature to this dataset.
        /// </summary>
        /// <param name="shape">The shape to be added.</param>
        /// <param name="shapeType">The shape's type.</param>
        /// <param name="symbolInfo">The feature's symbology.</param>
        public void AddFeature(double[] shape, ShapeType shapeType, SymbolInfo symbolInfo)
        {
            // Checked here because Extent.Include skips null arrays silently. Without the check, a
            // null part would be stored and left out of the bounds without any error.
            if (shape == null)
                throw new ArgumentException("Shape cannot be null.", nameof(shape));
            var feature = new Feature(shape, shapeType, symbolInfo);
            Features.Add(feature);
            _originalExtent.Include(feature);
        }

        /// <summary>
        /// Adds a feature to this dataset.
        /// </summary>
        /// <param name="parts">The feature to be added represented as a list of shapes.</param>
        /// <param name="shapeType">The shape's type.</param>
        public void AddFeature(List<double[]> parts, ShapeType shapeType)
        {
            AddFeature(parts, shapeType, null);
        }

        /// <summary>
        /// Adds a feature to this dataset.
        /// </summary>
        /// <param name="parts">The feature to be added represented as a list of shapes.</param>
        /// <param name="shapeType">The shape's type.</param>
        /// <param name="symbolInfo">The feature's symbology.</param>
        public void AddFeature(List<double[]> parts, ShapeType shapeType, SymbolInfo symbolInfo)
        {
            if (parts == null)
                throw new ArgumentException("Parts cannot be null.", nameof(parts));
            // A stored feature must have one concrete type, so Multiple is refused.
            if (shapeType == ShapeType.Multiple)
                throw new ArgumentException("Invalid value for shape type.", nameof(shapeType));
            var feature = new Feature(parts, shapeType, symbolInfo);
            Features.Add(feature);
            _originalExtent.Include(feature);
        }

        /// <summary>
        /// Call this before iterating. On an empty list it sets -1, so GetNextShape returns null at
        /// once instead of indexing an empty list.
        /// </summary>
        public void ResetShapes()
        {
            if (Features == null || Features.Count == 0)
            {
                _currentShapeIndex = -1;
                return;
            }
            _currentShapeIndex = 0;
        }

        /// <summary>
        /// Cursor-style reading: each call returns one feature's parts and null once the cursor is
        /// exhausted. When null is returned, shapeType is the dataset's ShapeType and symbolInfo
        /// keeps the caller's value.
        /// </summary>
        public List<double[]> GetNextShape(out ShapeType shapeType, ref SymbolInfo symbolInfo)
        {
            shapeType = ShapeType;
            if (_currentShapeIndex < 0)
                return null;
            var feature = Features[_currentShapeIndex++];
            // After the last feature the cursor becomes -1. With 2 features, the calls return
            // feature 0, then feature 1, then null.
            if (_currentShapeIndex >= Features.Count)
                _currentShapeIndex = -1;
            shapeType = feature.ShapeType;
            symbolInfo = feature.SymbolInfo;
            var parts = feature.Parts;
            // Stored parts always stay in source coordinates. With no transform the stored arrays
            // themselves are returned, so changes by the caller reach this dataset.
            return CoordinateTransform == null ? parts : Utility.Transform(parts, CoordinateTransform);
        }

        #endregion Public Methods

        /// <summary>
        /// Nothing is held that needs releasing. The method exists for IDisposable.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
