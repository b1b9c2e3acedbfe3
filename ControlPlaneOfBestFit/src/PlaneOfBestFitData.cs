using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using GradeDesignProjectVariables;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using TopoLib;

namespace ControlPlaneOfBestFit
{
    /// <summary>
    /// Defines the core data model for PlaneOfBestFit overlay.
    /// </summary>
    public class PlaneOfBestFitData : LayerVariables, IGeometryLayer
    {
        /// <summary>
        /// Mapper ID prefix for PlaneOfBestFit ("{PlaneOfBestFit}").
        /// </summary>
        public const string MAPPER_ID_PREFIX = "PlaneOfBestFit";

        /// <summary>
        /// Constant used to identify the overlay line base point.
        /// </summary>
        public const int VERTEX_BASE = 0;

        /// <summary>
        /// Constant used to identify the overlay line rotation point being
        /// adjusted to coincide with the manual angle.
        /// </summary>
        public const int VERTEX_MANUAL_ANGLE = 1;

        private double[] _planeCoefficients;



        /// <summary>
        /// Counter that's always incremented when something changes.
        /// </summary>
        protected volatile int _stateCounter = 0;

        /// <summary>
        /// Get the number incremented for every change to the mapper layer.
        /// </summary>
        public int StateCounter { get { return _stateCounter; } }

        System.Windows.Point _basePointUtm;

        /// <summary>
        /// Get/set the current UTM base point coordinates.
        /// </summary>
        public System.Windows.Point BasePointUtm
        {
            get { return _basePointUtm; }
            set
            {
                _basePointUtm = value;
                // A new point always triggers a refit, even if the value is equal, and the counter
                // is incremented after the refit. Readers that compare StateCounter therefore see
                // the new slope together with the point.
                CalculateSlope();

                _stateCounter++;
                OnPropertyChanged(nameof(BasePointUtm));
            }
        }

        SlopeIndicatorMode _slopeIndicatorMode = SlopeIndicatorMode.Manual;

        /// <summary>
        /// Get/set which slope indicator is enabled when set to single.
        /// </summary>
        public SlopeIndicatorMode SlopeIndicatorMode
        {
            get => _slopeIndicatorMode;
            set
            {
                if(_slopeIndicatorMode == value) { return; }
                _slopeIndicatorMode = value;
                _stateCounter++;
                OnPropertyChanged(nameof(SlopeIndicatorMode));
            }
        }

        Color _lineColor = Colors.Blue;

        /// <summary>
        /// Get/set the color of the line.
        /// </summary>
        public Color LineColor
        {
            get { return _lineColor; }
            set
            {
                if (_lineColor == value) { return; }

                _lineColor = value;
                // Resetting the cached brush makes the next LineBrush read build a new brush. The
                // brush carries only the colour, so a thickness change needs no reset.
                _lineBrush = null;
                _stateCounter++;
                OnPropertyChanged(nameof(LineColor));
            }
        }

        Color _autoSlopeLineColor = Colors.DarkRed;

        /// <summary>
        /// Get/set the color of the auto slope line.
        /// </summary>
        public Color AutoSlopeLineColor
        {
            get { return _autoSlopeLineColor; }
            set
            {
                if (_autoSlopeLineColor == value) { return; }

                _autoSlopeLineColor = value;
                _autoSlopeLineBrush = null;
                _stateCounter++;
                OnPropertyChanged(nameof(AutoSlopeLineColor));
            }
        }

        Brush _lineBrush;

        /// <summary>
        /// Get the brush used to draw the line.
        /// </summary>
        [XmlIgnore]
        public Brush LineBrush { get { return _lineBrush ?? (_lineBrush = new SolidColorBrush(_lineColor)); } }

        Brush _autoSlopeLineBrush;

        /// <summary>
        /// Get the brush used to draw the auto slope line.
        /// </summary>
        [XmlIgnore]
        public Brush AutoSlopeLineBrush { get { return _autoSlopeLineBrush ?? (_autoSlopeLineBrush = new SolidColorBrush(_autoSlopeLineColor)); } }

        double _lineThickness = 2;

        /// <summary>
        /// Get/set the line thickness.
        /// </summary>
        public double LineThickness
        {
            get { return _lineThickness; }
            set
            {
                if (_lineThickness == value) { return; }

                _lineThickness = value;
                _lineBrush = null;
                _stateCounter++;
                OnPropertyChanged(nameof(LineThickness));
            }
        }

        double _autoSlopeLineThickness = 2;

        /// <summary>
        /// Get/set the line thickness.
        /// </summary>
        public double AutoSlopeLineThickness
        {
            get { return _autoSlopeLineThickness; }
            set
            {
                if (_autoSlopeLineThickness == value) { return; }

                _autoSlopeLineThickness = value;
                _autoSlopeLineBrush = null;
                _stateCounter++;
                OnPropertyChanged(nameof(AutoSlopeLineThickness));
            }
        }

        double _manualSlopeAngle;

        /// <summary>
        /// Get/set the manual slope angle used to display the red targeted line.
        /// </summary>
        public double ManualSlopeAngle
        {
            get => _manualSlopeAngle;
            set
            {
                if(_manualSlopeAngle == value) { return; }
                _manualSlopeAngle = value;
                // A manual percent belongs to one angle, so changing the angle discards it.
                // Setting ManualSlope later does not affect the angle.
                _manualSlope = null;

                _stateCounter++;
                OnPropertyChanged(nameof(ManualSlopeAngle));
            }
        }

        double? _manualSlope;

        /// <summary>
        /// Get/set the manual slope percent used to display the red targeted line.
        /// </summary>
        public double? ManualSlope
        {
            get => _manualSlope;
            set
            {
                if (_manualSlope == value) { return; }
                _manualSlope = value;

                _stateCounter++;
                OnPropertyChanged(nameof(ManualSlope));
            }
        }

        double _fitPlaneSlopeAngle;

        /// <summary>
        /// Get/set the automatic slope angle.
        /// </summary>
        public double FitPlaneSlopeAngle
        {
            get => _fitPlaneSlopeAngle;
            set
            {
                if(_fitPlaneSlopeAngle == value) { return; }
                _fitPlaneSlopeAngle = value;

                _stateCounter++;
                OnPropertyChanged(nameof(FitPlaneSlopeAngle));
            }
        }

        double _fitPlaneSlope;

        /// <summary>
        /// Get/set the automatic slope percent.
        /// </summary>
        public double FitPlaneSlope
        {
            get => _fitPlaneSlope;
            set
            {
                if(_fitPlaneSlope == value) { return; }
                _fitPlaneSlope = value;

                _stateCounter++;
                OnPropertyChanged(nameof(FitPlaneSlope));
            }
        }

        double _referenceLineLength;

        /// <summary>
        /// Get/set the environment measurement line length.
        /// </summary>
        public double ReferenceLineLength
        {
            get => _referenceLineLength;
            set
            {
                if(_referenceLineLength == value) { return; }
                _referenceLineLength = value;

                _stateCounter++;
                OnPropertyChanged(nameof(ReferenceLineLength));
            }
        }

        bool _showRelativeLineLengths;

        /// <summary>
        /// Get/set whether to show the Manual line length being a relative percent of the Auto line length.
        /// </summary>
        public bool ShowRelativeLineLengths
        {
            get => _showRelativeLineLengths;
            set
            {
                if(_showRelativeLineLengths == value) { return; }
                _showRelativeLineLengths = value;

                _stateCounter++;
                OnPropertyChanged(nameof(ShowRelativeLineLengths));
            }
        }

        /// <summary>
        /// Get the calculated rotation point to display the red slope indicator line.
        /// </summary>
        public System.Windows.Point RotationPoint
        {
            get
            {
                // Bearings are clockwise from north, while RotatePointDeg is given 90 minus the
                // bearing, the counter-clockwise-from-east form. A bearing of 90 (east) becomes 0.
                var directionDegree = SlopeIndicatorMode == SlopeIndicatorMode.Manual
                    ? 90.0 - _manualSlopeAngle : 90.0 - _fitPlaneSlopeAngle;

                return Utility.RotatePointDeg(_basePointUtm, _referenceLineLength,
                    directionDegree);
            }
        }

        /// <summary>
        /// Get the point representing the end of the Manual slope indicator line.
        /// </summary>
        public System.Windows.Point ManualAnglePoint
        {
            get
            {
                return Utility.RotatePointDeg(_basePointUtm, ManualLineLength, 90.0 - _manualSlopeAngle);
            
            }
        }

        /// <summary>
        /// Get the point representing the end of the Auto fit plane slope indicator line.
        /// </summary>
        public System.Windows.Point FitPlaneAnglePoint
        {
            get
            {
                return Utility.RotatePointDeg(_basePointUtm, AutoLineLength, 90.0 - _fitPlaneSlopeAngle);
            }
        }

        /// <summary>
        /// Get the length of the Manual line when drawn in UTM units (meters).
        /// </summary>
        public double ManualLineLength
        {
            get
            {
                // The ratio is fixed at 1, so both indicator lines are drawn at the reference
                // length. ShowRelativeLineLengths has no effect on the length here.
                var ratio = 1;

                return _referenceLineLength * ratio;
            }
        }

        /// <summary>
        /// Get the length of the Auto line when drawn in UTM units (meters).
        /// </summary>
        public double AutoLineLength
        {
            get
            {
                var ratio = 1;

                return _referenceLineLength * ratio;
            }
        }

        SelectionMode _selectionMode = SelectionMode.Boundary;

        /// <summary>
        /// Get/set the selection mode clicking on the map selects.
        /// </summary>
        public SelectionMode SelectionMode
        {
            get => _selectionMode;
            set
            {
                if(_selectionMode == value) { return; }
                _selectionMode = value;
                _stateCounter++;
                OnPropertyChanged(nameof(SelectionMode));
            }
        }

        ProjectVariables _projVars;

        /// <summary>
        /// Get/set a reference to the current project variables.
        /// </summary>
        public ProjectVariables ProjVars
        {
            get { return _projVars; }
            set
            {
                if (_projVars == value) { return; }
                _projVars = value;
                OnPropertyChanged(nameof(ProjVars));
            }
        }

        /// <summary>
        /// Get the collection of active project boundaries.
        /// </summary>
        public List<LayerVariables> ActiveBoundaries
        {
            get
            {
                if (ProjVars != null && ProjVars.BoundaryLayers != null)
                {
                    return ProjVars.BoundaryLayers.GetActive();
                }

                // Returns null when there is no project or no boundary layers, whereas
                // ActiveRegions returns an empty list in that case.
                return null;
            }
        }

        /// <summary>
        /// Get the collection of active project regions.
        /// </summary>
        public List<LayerVariables> ActiveRegions
        {
            get
            {
                var retVal = new List<LayerVariables>();

                if (ProjVars != null && ProjVars.RegionLayers != null)
                {
                    retVal.AddRange(ProjVars.RegionLayers.GetActive());
                }

                return retVal;
            }
        }

        List<ElevationLayerVariables> _elevationLayers = null;

        /// <summary>
        /// Get/set the list of available elevation layers.
        /// </summary>
        public List<ElevationLayerVariables> ElevationLayers
        {
            get => _elevationLayers;
            set
            {
                _elevationLayers = value;
                // This setter has no equality guard and no counter increment. Assigning the same
                // list again still forces a refit.
                CalculateSlope();
                OnPropertyChanged(nameof(ElevationLayers));
            }
        }

        private double _areaSize = 10;

        /// <summary>
        /// Defines the side length of the expanding ElLidar Fit Plane square
        /// 1 is the middle pixels left and right is 3 center pixels up and down is 5 pixles
        /// </summary>
        public double AreaSize
        {
            get { return _areaSize; }
            set
            {
                // This setter has no equality guard, so any assignment refits. A value of 0 turns
                // fitting off, since CalculateSlope then returns false.
                _areaSize = value;
                CalculateSlope();
                _stateCounter++;
                OnPropertyChanged(nameof(AreaSize));
            }
        }

        /// <summary>
        /// Sets the selected boundary and/or region.
        /// </summary>
        /// <param name="boundary">Boundary layer variables.</param>
        /// <param name="region">Region layer variables.</param>
        /// <param name="part">Region part polygon.</param>
        public void SetSelection(BoundaryLayerVariables boundary, RegionLayerVariables region, RegionPolygon part)
        {
            SelectedBoundary = boundary;
            SelectedRegion = region;
            SelectedRegionPart = part;
            // Clears the cached boundary outline so that it is rebuilt from the new selection on
            // the next read.
            _selectedRegionBoundaries = null;

            _stateCounter++;
            OnPropertyChanged("Selection");
        }

        /// <summary>
        /// Get the currently selected boundary variables.
        /// </summary>
        public BoundaryLayerVariables SelectedBoundary { get; private set; }

        /// <summary>
        /// Get the currently selected region variables.
        /// </summary>
        public RegionLayerVariables SelectedRegion { get; private set; }

        /// <summary>
        /// Get the currently selected region part polygon.
        /// </summary>
        public RegionPolygon SelectedRegionPart { get; private set; }

        List<List<System.Windows.Point>> _selectedRegionBoundaries;

        /// <summary>
        /// Get the list of UTM boundary point lists, representing the visible boundary of the selected region and/or region part polygon.
        /// </summary>
        public List<List<System.Windows.Point>> SelectedRegionBoundaries
        {
            get
            {
                // The list is built once per selection. A selected part takes priority over all
                // polygons in the region, and no region gives an empty list.
                if (_selectedRegionBoundaries == null)
                {
                    _selectedRegionBoundaries = new List<List<System.Windows.Point>>();

                    if (SelectedRegion != null)
                    {
                        if (SelectedRegionPart != null)
                        {
                            _selectedRegionBoundaries.Add(SelectedRegionPart.GetPointsList(SelectedRegion.Vertices));
                        }
                        else
                        {
                            foreach (var polygon in SelectedRegion.Polygons)
                            {
                                _selectedRegionBoundaries.Add(polygon.GetPointsList(SelectedRegion.Vertices));
                            }
                        }
                    }
                }

                return _selectedRegionBoundaries;
            }
        }

        GeometryLayerVariables _potentialSelection;

        /// <summary>
        /// Get/set the potential (hover) geometry layer variables.
        /// </summary>
        public GeometryLayerVariables PotentialSelection
        {
            get { return _potentialSelection; }
            set
            {
                if (_potentialSelection == value) { return; }
                _potentialSelection = value;
                // Changing the hovered layer drops any hovered part. Use SetPotentialSelection to
                // set both together.
                PotentialSelectionPart = null;
                OnPropertyChanged(nameof(PotentialSelection));
            }
        }

        /// <summary>
        /// Get the potential (hover) region part polygon.
        /// </summary>
        public RegionPolygon PotentialSelectionPart { get; private set; }
        
        /// <summary>
        /// Sets the potential geometry layer variables and region part polygon (optional).
        /// </summary>
        /// <param name="layer">Geometry layer variables object.</param>
        /// <param name="part">Region part polygon (optional).</param>
        public void SetPotentialSelection(GeometryLayerVariables layer, RegionPolygon part)
        {
            // Only an actual change to the layer or the part raises the notification.
            if (layer == _potentialSelection && part == PotentialSelectionPart) { return; }

            _potentialSelection = layer;
            PotentialSelectionPart = part;
            OnPropertyChanged(nameof(PotentialSelection));
        }

        /// <summary>
        /// Slope Direction Degrees from North
        /// </summary>
        private double _slopeDirection;

        /// <summary>
        /// Get or set the _fitPlaneDegrees (Fit Plane Slope Direction in Degrees)
        /// </summary>
        public double SlopeDirection
        {
            get { return _slopeDirection; }
            set
            {
                _slopeDirection = value;
                OnPropertyChanged(nameof(SlopeDirection));
            }
        }
        private int _utmZone;
        /// <summary>
        /// Get or set the _utmZone (UTM Zone)
        /// </summary>
        public int UtmZone
        {
            get { return _utmZone; }
            set
            {
                _utmZone = value;
                OnPropertyChanged(nameof(UtmZone));
            }
        }
        /// <summary>
        /// UTM Zone North South hemisphere indicator.
        /// </summary>
        private string _utmNs = "S"; 
        
        /// <summary>
        /// Get or set the UtmZoneNs (UTM Zone North South)
        /// </summary>
        public string UtmNs
        {
            get { return _utmNs; }
            set
            {
                _utmNs = value;
                OnPropertyChanged(nameof(UtmNs));
            }
        }
        /// <summary>
        /// Get whether the base point lies over an active elevation surface.
        /// </summary>
        public bool IsOverSurface { get; private set; }

        /// <summary>
        /// True to show cut/fill delta between map surface and lidar plane of best fit; otherwise false.
        /// </summary>
        public bool ShowCutFillSurface
        {
            get => _showCutFillSurface;
            set => setValue(ref _showCutFillSurface, value, nameof(ShowCutFillSurface));
        }

        bool _showCutFillSurface = false;
        /// <summary>
        /// Get/set whether there is an active design surface.
        /// </summary>
        public bool HaveActiveDesignSurface
        {
            get => _haveActiveDesignSurface;
            set
            {
                if (_haveActiveDesignSurface != value)
                {
                    _haveActiveDesignSurface = value;
                    OnPropertyChanged(nameof(HaveActiveDesignSurface));
                }
            }
        }
        bool _haveActiveDesignSurface = false;

        string _mapperId = null;

        /// <summary>
        /// Get the mapper ID using the PlaneOfBestFit prefix.
        /// </summary>
        public override string MapperId
        {
            get
            {
                if (_mapperId == null)
                {
                    // The ID defaults to the prefix on its own, so every instance shares the same
                    // ID unless one is assigned.
                    _mapperId = MAPPER_ID_PREFIX;
                }

                return _mapperId;
            }
            set => _mapperId = value;
        }

        /// <summary>
        /// Create a thumb view of the PlaneOfBestFit data model.
        /// </summary>
        /// <param name="width">Output thumb width.</param>
        /// <param name="height">Output thumb height.</param>
        /// <returns>The output thumb bitmap source.</returns>
        protected override BitmapSource CreateThumbview(int width, int height)
        {
            return null;
        }

        #region IGeometry implementation
        /// <summary>
        /// Move a geometry overlay vertex to the specified location.
        /// </summary>
        /// <param name="vertex">Vertex index to move.</param>
        /// <param name="feature">Feature (polygon) index. Ignored.</param>
        /// <param name="coordinates">New UTM coordinates to assign.</param>
        /// <returns>True if the vertex was successfully moved; otherwise false.</returns>
        public bool MoveVertex(int vertex, int feature, System.Windows.Point coordinates)
        {
            switch (vertex)
            {
                case VERTEX_BASE:
                    // Move the base point of the PlaneOfBestFit overlay line
                    _basePointUtm = coordinates;
                    CalculateSlope();
                    _stateCounter++;
                    OnPropertyChanged(nameof(BasePointUtm));
                    break;
                case VERTEX_MANUAL_ANGLE:
                    // Rotate the PlaneOfBestFit overlay line being adjusted to coincide with the manual angle
                    // The rotation point will move, which will change the length and direction of the line
                    var dist = Utility.GetDistanceAngle(_basePointUtm, coordinates, out var dir);

                    // Dragging the second vertex sets both the shared reference length and the
                    // manual bearing. Because of this, the auto line length also follows the drag.
                    _referenceLineLength = dist;
                    // The drag returns a math-style angle, counter-clockwise from +X. It is
                    // converted to a compass bearing, clockwise from north. For example, a drag
                    // direction of 0 (east) gives 90, and 180 (west) gives -90, which is wrapped
                    // to 270.
                    _manualSlopeAngle = 90.0 - dir;
                    if (_manualSlopeAngle < 0.0)
                    {
                        _manualSlopeAngle += 360.0;
                    }
                    else if (_manualSlopeAngle > 360.0)
                    {
                        _manualSlopeAngle -= 360.0;
                    }
                    // Clearing the manual percent here matches the ManualSlopeAngle setter. A
                    // percent left over from an earlier angle would no longer match the new
                    // bearing.
                    _manualSlope = null;

                    _stateCounter++;
                    // The fields are written directly so that only one counter increment happens
                    // for both changes. Both properties are then announced by hand.
                    OnPropertyChanged(nameof(ReferenceLineLength));
                    OnPropertyChanged(nameof(ManualSlopeAngle));
                    break;
                default:
                    // Unknown vertex
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Add a new UTM vertex.
        /// </summary>
        /// <param name="coordinates">UTM coordinates to add.</param>
        /// <param name="segment">Polygon index to add the vertex to.</param>
        /// <returns>True if the vertex was added; otherwise false.</returns>
        public bool AddVertex(System.Windows.Point coordinates, int segment)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Insert a UTM vertex after a specified vertex.
        /// </summary>
        /// <param name="vertex1">Zero-based index of the vertex to be added after.</param>
        /// <param name="vertex2">Index of the next vertex after <i>vertex1</i>.</param>
        /// <param name="newPoint">The new vertex point to insert.</param>
        /// <returns>True if the vertex was successfully inserted; otherwise false.</returns>
        public bool InsertVertex(int vertex1, int vertex2, System.Windows.Point newPoint)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Deletes a UTM vertex from this geometry object.
        /// </summary>
        /// <param name="index">Zero-based vertex index to be removed.</param>
        /// <returns>True if the vertex was successfully deleted; otherwise false.</returns>
        public bool DeleteVertex(int index)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Get the current state of the geometry overlay.
        /// <para><b>Warning: </b>Currently not implemented.</para>
        /// </summary>
        /// <returns>GeometryState object of the current geometry overlay state.</returns>
        public GeometryState GetGeometryState()
        {
            return null;
        }

        /// <summary>
        /// Restore a previous state of the geometry overlay.
        /// <para><b>Warning: </b>Currently not implemented.</para>
        /// </summary>
        /// <param name="state">GeometryState object containing overlay information.</param>
        public void ApplyGeometryState(GeometryState state)
        {
        }

        /// <summary>
        /// Check validity of the current geometry overlay. Returns GeometryValidityErrors.None always.
        /// </summary>
        public GeometryValidityErrors IsGeometryValid()
        {
            return GeometryValidityErrors.None;
        }

        /// <summary>
        /// Get the overlay geometry vertex by index.
        /// </summary>
        /// <param name="vertex">Vertex index to get.</param>
        /// <returns>Vertex UTM coordinates at the specified index.</returns>
        public System.Windows.Point GetVertex(int vertex)
        {
            switch (vertex)
            {
                case VERTEX_BASE:
                    return BasePointUtm;
                case VERTEX_MANUAL_ANGLE:
                    // Vertex 1 follows whichever indicator mode is active. In Auto mode, a drag
                    // then moves the manual angle while the handle is drawn from the fit plane
                    // angle.
                    return RotationPoint;
                default:
                    // Any index other than 0 or 1 gives the origin rather than throwing.
                    return new System.Windows.Point(0.0, 0.0);
            }
        }

        /// <summary>
        /// Get the number of vertices in the overlay. Always returns 2.
        /// </summary>
        public int VertexCount { get { return 2; } }
        #endregion

        /// <summary>
        /// Finds the active elevation layer under the base point and fits a plane
        ///  to the surface around it to give the best slope calculation.
        /// </summary>
        /// <returns>False if Not Over the Surface(Failed)</returns>
        public bool CalculateSlope()
        {
            // A zero area would give a zero sample width, so the fit is skipped and the previous
            // slope values stay as they were.
            if (_areaSize == 0.0) { return false; }

            // Check if point is over a surface
            ElevationLayerVariables layer = null;
            // An X of exactly zero is treated as "no base point placed yet", so no surface lookup
            // is done.
            if (_basePointUtm.X != 0.0)
            {
                layer = FindElevation(_basePointUtm, out _);
            }
            if (layer == null)
            {
                // When there is no surface under the point, only IsOverSurface changes.
                // FitPlaneSlopeAngle and FitPlaneSlope keep their last values.
                IsOverSurface = false;
                return false;
            }
            IsOverSurface = true;

            // Calculate the Coefficients of the fit plane
            var pixelSize = layer.GridLayer.PixelSize;
            var distance = (int)(_areaSize / pixelSize);

            // Use an odd sample width so the base point is centered
            if ((distance & 1) == 0)
            {
                ++distance;
            }
            // Sample width is odd so the base point sits on the centre pixel. For example,
            // AreaSize 10 with 2-unit pixels gives 5 pixels and stays 5, while 1-unit pixels give
            // 10, which is bumped to 11. A pixel size larger than AreaSize truncates to 0, which
            // becomes 1.
            _planeCoefficients = TopoLib.GridCalcs.PlaneCoefficientsAtPoint(layer.GridLayer.Grid, layer.GridLayer.Envelope, layer.GridLayer.NullValue, _basePointUtm, distance);

            // The first two coefficients come back per pixel and are divided by pixel size to give
            // rise per UTM unit. The first is negated, and the direction and percent calculations
            // below are built on that sign. With a 0.5 pixel and a raw X coefficient of 0.02, the
            // result is -0.04.
            _planeCoefficients = new double[] { (-_planeCoefficients[0] / pixelSize), (_planeCoefficients[1] / pixelSize), (_planeCoefficients[2]) };

            // Calculate the direction of max slope for the fit plane
            var azDirection = PlaneCalcs.CalculateDirectionOfMaxSlopeFromPlaneCoefficients(_planeCoefficients);

            // These assignments go straight to the fields, so no change notification or state
            // counter increment comes from a recalculation. Setters that call this method raise
            // their own notification afterwards.
            _fitPlaneSlopeAngle = azDirection;
            // Wraps the direction into 0..360. A single correction is enough only when the raw
            // azimuth lies within one turn of that range. A value of exactly 360 is kept.
            if(_fitPlaneSlopeAngle < 0.0)
            {
                _fitPlaneSlopeAngle += 360.0;
            }

            if( _fitPlaneSlopeAngle > 360.0 )
            {
                _fitPlaneSlopeAngle -= 360.0;
            }

            // Calculate the percent slope for fit plane
            _fitPlaneSlope = PlaneCalcs.CalculatePercentSlopeAlongBearing(_planeCoefficients, azDirection);
            return true;
        }

        /// <summary>
        /// Find the elevation of UTM point based on loaded elevation layers.
        /// </summary>
        /// <param name="location">UTM location of point.</param>
        /// <param name="elevation">Calculated elevation or null if not found.</param>
        /// <returns>Elevation layer the point is within, or null if not found.</returns>
        public ElevationLayerVariables FindElevation(System.Windows.Point location, out double? elevation)
        {
            elevation = null;
            if (ElevationLayers == null || ElevationLayers.Count == 0) { return null; }

            var n = ElevationLayers.Count;

            // Layers are searched in list order. The first active layer that gives an elevation at
            // the point wins, so list order sets the priority where layers overlap.
            for (int i = 0; i < n; ++i)
            {
                var layer = ElevationLayers[i];
                // Null and inactive entries are skipped rather than ending the search.
                if (layer == null || !layer.IsActive) { continue; }

                elevation = layer.GetElevation(location, true);
                if (elevation.HasValue) { return layer; }
            }

            return null;
        }
    }
}
