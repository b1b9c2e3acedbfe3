/*
 * Holds the editable state of a surface transform: a base point and a tip point that define a
 * rotation axis, a fixed vertical offset and a tip offset whose grade is derived from it. The
 * class also holds the current boundary, region, part and surface selection, and display and
 * balancing options. It works as a two-vertex geometry layer, so an editor can drag the base,
 * which moves the whole axis, or the tip, which changes its angle and length. TipOffset and
 * TipGrade stay consistent through BaseToTipDistance as grade = offset / distance × 100. Most
 * changes raise property notifications and bump a shared state counter.
 */
using System;
using System.Windows;
using GradeDesignProjectVariables;
using MapLib;
using ControlLayerManagement.Models;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Xml.Linq;
using ControlOverlays;
using CommonLib.HelperCode;

namespace ControlTransformSurface
{
	public class SurfaceTransform : LayerVariables, IGeometryLayer
	{
		public bool MoveVertex(int vertex, int feature, Point coordinates)
		{
			switch (vertex)
			{
				// Both points shift by the same delta, so the distance, angle and grade are
				// unchanged and are not re-announced; base (0,0) moved to (5,5) takes tip (10,0)
				// to (15,5).
				case VERTEX_BASE:
					double deltaX = coordinates.X - _basePoint.X;
					double deltaY = coordinates.Y - _basePoint.Y;
					_basePoint = coordinates;
					_tipPoint = new Point(_tipPoint.X + deltaX, _tipPoint.Y + deltaY);
					_stateCounter += 1;
					OnPropertyChanged("BasePoint");
					OnPropertyChanged("TipPoint");
					break;
				// Moving the tip alone changes the axis angle and distance, so TipOffset is kept
				// and TipGrade is recomputed from it.
				case VERTEX_TIP:
					_tipPoint = coordinates;
					double dist = BaseToTipDistance;
					// A zero-length axis yields grade 0 rather than dividing by zero; offset 2
					// over distance 50 gives grade 4.
					_tipGrade = dist != 0 ? _tipOffset / dist * 100 : 0.0;
					_stateCounter += 1;
					OnPropertyChanged("TipPoint");
                    OnPropertyChanged("RotationAxisAngle");
                    OnPropertyChanged("TipGrade");
                    break;
				// Indexes other than VERTEX_BASE and VERTEX_TIP are rejected without any change.
				default:
					return false;
			}
			return true;
		}

		/// <summary>
		/// The axis always has exactly two vertices, so adding, inserting and deleting vertices are
		/// refused.
		/// </summary>
		public bool AddVertex(Point coordinates, int segment)
		{
			throw new System.NotSupportedException();
		}

		public bool InsertVertex(int vertex1, int vertex2, Point newPoint)
		{
			throw new System.NotSupportedException();
		}

		public bool DeleteVertex(int index)
		{
			throw new System.NotSupportedException();
		}

		/// <summary>
		/// Returns null: no geometry snapshot is provided for this layer.
		/// </summary>
		public GeometryState GetGeometryState()
		{
			return null;
		}

		public void ApplyGeometryState(GeometryState state)
		{
		}

		/// <summary>
		/// Reports None whatever the positions of the two points.
		/// </summary>
		public CommonLib.HelperCode.GeometryValidityErrors IsGeometryValid()
		{
			return CommonLib.HelperCode.GeometryValidityErrors.None;
		}

		public Point GetVertex(int vertex)
		{
			switch (vertex)
			{
				case VERTEX_BASE:
					return this.BasePoint;
				case VERTEX_TIP:
					return this.TipPoint;
				// Unknown indexes return the origin rather than failing, unlike MoveVertex, which
				// returns false.
				default:
					return new Point(0, 0);
			}
		}

		public int VertexCount
		{
			get { return 2; }
		}

		public void SetBaseTip(Point basePoint, Point tipPoint)
		{
			// A base X of zero is taken to mean nothing has been placed yet, so the check must run
			// before the fields are overwritten.
			bool firstPlacement = _basePoint.X == 0;
			_basePoint = basePoint;
			_tipPoint = tipPoint;
			_stateCounter += 1;
			OnPropertyChanged("BasePoint");
			OnPropertyChanged("TipPoint");
			// RotationAxisAngle goes to the overlay editor only on this first placement.
			if (firstPlacement)
			{
				OverlayEditor.InitializeProperties(this, new string[] { "RotationAxisAngle" });
			}
		}

		public void SetTransform(double fixedVerticalOffset = 0, double tipOffset = 0)
		{
			_verticalOffset = fixedVerticalOffset;
			_tipOffset = tipOffset;
			double dist = BaseToTipDistance;
			// Uses the current points, so SetBaseTip should run first for the grade to match the
			// new axis.
			_tipGrade = dist != 0 ? _tipOffset / dist * 100 : 0.0;
			_stateCounter += 1;
			OnPropertyChanged("VerticalOffset");
			OnPropertyChanged("TipOffset");
			OnPropertyChanged("TipGrade");
		}

		public const string MAPPER_ID_PREFIX = "Temporary Surface Transform";
		public const string WORKING_SELECTION_NAME = "SelectionPropertyGroup";

		public const int VERTEX_BASE = 0;
		public const int VERTEX_TIP = 1;

		/// <summary>
		/// SelectionMode is passed to the overlay editor here; its field already starts as
		/// RegionPart.
		/// </summary>
		public SurfaceTransform()
		{
			OverlayEditor.InitializeProperties(this, new string[] { "SelectionMode" });
		}

		public GradeDesignProjectVariables.ProjectVariables ProjVars
		{
			get { return _projVars; }
			set
			{
				if (_projVars == value) return;
				_projVars = value;
				_stateCounter += 1;
				OnPropertyChanged("ProjVars");
			}
		}

		public SelectionMode SelectionMode
		{
			get { return _selectionMode; }
			set
			{
				if (_selectionMode == value) return;
				_selectionMode = value;
				_stateCounter += 1;
				OnPropertyChanged("SelectionMode");
			}
		}

		public double VerticalOffset
		{
			get { return _verticalOffset; }
			set
			{
				// Bounds come from MinimumVerticalOffsetMeters and MaximumVerticalOffsetMeters,
				// but this setter doesn't enforce them.
				if (_verticalOffset == value) return;
				_verticalOffset = value;
				_stateCounter += 1;
				OnPropertyChanged("VerticalOffset");
			}
		}

		public double TipOffset
		{
			get { return _tipOffset; }
			set
			{
				if (_tipOffset == value) return;
				_tipOffset = value;
                double dist = BaseToTipDistance;
				_tipGrade = dist != 0 ? _tipOffset / dist * 100 : 0.0;
                _stateCounter += 1;
				OnPropertyChanged("TipOffset");
                OnPropertyChanged("TipGrade");
            }
        }

        public double TipGrade
        {
            get { return _tipGrade; }
            set
            {
                if (_tipGrade == value) return;
                _tipGrade = value;
                // Inverse of the TipOffset rule: grade 4 on a 50-unit axis gives offset 4 × 50 /
                // 100 = 2; on a zero-length axis the offset becomes 0.
                _tipOffset = _tipGrade * BaseToTipDistance / 100;
                _stateCounter += 1;
                OnPropertyChanged("TipGrade");
                OnPropertyChanged("TipOffset");
            }
        }

        public Point BasePoint
		{
			get { return _basePoint; }
			set
			{
				// Unlike MoveVertex, this setter moves only the base, so the axis length and angle
				// change without TipGrade being recomputed.
				if (_basePoint == value) return;
				_basePoint = value;
				_stateCounter += 1;
				OnPropertyChanged("BasePoint");
			}
		}

		public Point TipPoint
		{
			get { return _tipPoint; }
			set
			{
				if (_tipPoint == value) return;
				_tipPoint = value;
				_stateCounter += 1;
				OnPropertyChanged("TipPoint");
			}
		}

		public double RotationAxisAngle {
			get {
				// The atan2 result is negated and wrapped into [0, 360); dx = 0, dy = 10 gives 90,
				// then −90, then 270.
				double dx = TipPoint.X - BasePoint.X;
				double dy = TipPoint.Y - BasePoint.Y;
				double theta = UnitConversions.Rad2Deg(Math.Atan2(dy, dx));
				theta = -theta;
				if (theta < 0) theta += 360;
				return theta;
			}
			set
			{
				double dist = BaseToTipDistance;
                // The angle is negated again before RotatePointDeg, mirroring the negation in the
                // getter, and the current axis length is kept.
                double t2 = -value;
				_tipPoint = Utility.RotatePointDeg(BasePoint, dist, t2);
                _stateCounter += 1;
                OnPropertyChanged("TipPoint");
                OnPropertyChanged("RotationAxisAngle");
            }
		}

		public double BaseToTipDistance
		{
			get
			{
				double dx = (TipPoint.X - BasePoint.X);
				double dy = (TipPoint.Y - BasePoint.Y);
				return Math.Sqrt(dx * dx + dy * dy);
			}
		}

		public Point AxisPoint1
		{
			get
			{
				// The two axis points ask for angles exactly 180 degrees apart at the same
				// distance from the base; an axis angle of 0 requests 270 here and 90 in
				// AxisPoint2.
				double theta = 90 - RotationAxisAngle + 180;
				return Utility.RotatePointDeg(BasePoint, BaseToTipDistance, theta);
			}
		}

		public Point AxisPoint2
		{
			get
			{
				double theta = 90 - RotationAxisAngle;
				return Utility.RotatePointDeg(BasePoint, BaseToTipDistance, theta);
			}
		}

		public void SetSelection(BoundaryLayerVariables boundary, RegionLayerVariables region, RegionPolygon part,
			ElevationLayerVariables surface)
		{
			// No equality check: every call bumps the counter and announces the whole selection
			// through WORKING_SELECTION_NAME instead of raising one event per property.
			SelectedBoundary = boundary;
			SelectedRegion = region;
			SelectedRegionPart = part;
			SelectedSurface = surface;
			_stateCounter += 1;
			OnPropertyChanged(WORKING_SELECTION_NAME);
			OnPropertyChanged("HaveSelectedSurface");
		}

        public BoundaryLayerVariables SelectedBoundary { get; private set; }
		public RegionLayerVariables SelectedRegion { get; private set; }
		public ElevationLayerVariables SelectedSurface { get; private set; }

		public bool HaveSelectedSurface { get { return SelectedSurface != null; } }

		public double MaximumVerticalOffsetMeters { get { return 1000.0; } }
		public double MinimumVerticalOffsetMeters { get { return -1000.0; } }

		public RegionPolygon SelectedRegionPart { get; private set; }

		public GeometryLayerVariables PotentialSelection {
			get { return _potentialSelection; }
			set
			{
				if (ReferenceEquals(_potentialSelection, value)) return;
				_potentialSelection = value;
				// Picking a new layer clears any previously hovered part, so a stale part never
				// pairs with another layer.
				PotentialSelectionPart = null;
				_stateCounter += 1;
				OnPropertyChanged("PotentialSelection");
			}
		}

		public RegionPolygon PotentialSelectionPart { get; private set; }

		public void SetPotentialSelection(GeometryLayerVariables layer, RegionPolygon part)
		{
			// Layer and part are compared by reference together; only "PotentialSelection" is
			// raised, even when only the part changed.
			if (ReferenceEquals(layer, _potentialSelection) &&
				ReferenceEquals(part, PotentialSelectionPart)) return;
			_potentialSelection = layer;
			PotentialSelectionPart = part;
			_stateCounter += 1;
			OnPropertyChanged("PotentialSelection");
		}

		public int UtmZone
		{
			get { return _utmZone; }
			set
			{
				// UtmZone and UtmNs raise notifications but don't touch the state counter.
				_utmZone = value;
				OnPropertyChanged("UtmZone");
			}
		}

		public string UtmNs
		{
			get { return _utmNs; }
			set
			{
				_utmNs = value;
				OnPropertyChanged("UtmNs");
			}
		}

		public bool ShowCutFillSurface
		{
			get { return _showCutFillSurface; }
			set
			{
				if (_showCutFillSurface != value)
				{
					_showCutFillSurface = value;
					_stateCounter += 1;
					OnPropertyChanged("ShowCutFillSurface");
				}
			}
		}

		public bool HaveTransform
		{
			get { return _haveTransform; }
			set
			{
				if (_haveTransform != value)
				{
					_haveTransform = value;
					_stateCounter += 1;
					OnPropertyChanged("HaveTransform");
				}
			}
		}

		public bool HaveStatistics
		{
			// Depends only on the design-surface string; PartStatistics also raises
			// HaveStatistics, yet it never changes the result.
			get { return _designSurfaceStatistics != null; }
		}

		public string DesignSurfaceStatistics
		{
			get { return _designSurfaceStatistics; }
			set
			{
				if (_designSurfaceStatistics != value)
				{
					_designSurfaceStatistics = value;
					OnPropertyChanged("DesignSurfaceStatistics");
					OnPropertyChanged("HaveStatistics");
				}
			}
		}

		public string PartStatistics
		{
			get { return _partStatistics; }
			set
			{
				if (_partStatistics != value)
				{
					_partStatistics = value;
					OnPropertyChanged("PartStatistics");
					OnPropertyChanged("HaveStatistics");
				}
			}
		}

		public override string MapperId
		{
			get
			{
				// A null value, whether unset or assigned, falls back to MAPPER_ID_PREFIX on the
				// next read.
				if (_mapperId == null)
				{
					_mapperId = MAPPER_ID_PREFIX;
				}
				return _mapperId;
			}
			set
			{
				_mapperId = value;
			}
		}

		public int StateCounter { get { return _stateCounter; } }

		protected override BitmapSource CreateThumbview(int width, int height)
		{
			return null;
		}

		private GradeDesignProjectVariables.ProjectVariables _projVars;
		private SelectionMode _selectionMode = SelectionMode.RegionPart;
		private double _verticalOffset;
		private double _tipOffset;
		private double _tipGrade;
		private Point _basePoint;
		private Point _tipPoint;
		private GeometryLayerVariables _potentialSelection;
		private int _utmZone;
        private string _utmNs = "S";
        private bool _showCutFillSurface;
		private bool _haveTransform;
		private string _designSurfaceStatistics;
		private string _partStatistics;
		private string _mapperId;
        private double _compactionRatio= 1.0;

		/// <summary>
		/// Incremented by the geometry, selection and option setters, and read through
		/// StateCounter; the statistics strings, MapperId and the UTM fields change without
		/// incrementing it.
		/// </summary>
		protected volatile int _stateCounter;

        public double CompactionRatio
        {
            get { return _compactionRatio; }
            set
            {
                if (_compactionRatio != value)
                {
                    _compactionRatio = value;
                    _stateCounter += 1;
                    OnPropertyChanged("CompactionRatio");
                }
            }
        }

    }
}
