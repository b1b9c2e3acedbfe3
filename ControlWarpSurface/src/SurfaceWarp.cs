/*
 * Holds the state of a warp gadget laid over a surface: a center handle, four outer handles A, B,
 * C and D, an offset per handle, and the boundary, region, part and surface the warp applies to.
 * The outer handles keep a fixed angular layout around the center. B lies on the rotation axis, A
 * opposite it, D at the axis bearing plus 90 and C at plus 270. Moving an outer handle therefore
 * re-rotates all four while keeping each one's distance from the center. Most changes bump a
 * shared state counter and raise property-change notifications so bound views can react.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using ControlLayerManagement.Models;
using CommonLib.HelperCode;
using ControlOverlays;
using SurfaceLib.HelperCode;
using GradeDesignProjectVariables;


namespace ControlWarpSurface
{
	/// <summary>
	/// Which kind of layer a pick selects; the model starts in RegionPart.
	/// </summary>
	public enum SelectionMode
	{
		None,
		Boundary,
		Region,
		RegionPart
	}

	public class SurfaceWarp : LayerVariables, IGeometryLayer
	{
		public const string MAPPER_ID_PREFIX = "Temporary Surface Warp";

		public const string WORKING_SELECTION_NAME = "SelectionPropertyGroup";

		/// <summary>
		/// Handle indices accepted by MoveVertex and GetVertex; VertexCount reports these five.
		/// </summary>
		public const int VERTEX_CENTER = 0;
		public const int VERTEX_A = 1;
		public const int VERTEX_B = 2;
		public const int VERTEX_C = 3;
		public const int VERTEX_D = 4;


		public SurfaceWarp()
		{
			// SelectionMode is registered with the overlay editor at construction;
			// RotationAxisAngle is registered later, on the first call to SetHandleLocations.
			OverlayEditor.InitializeProperties(this, "SelectionMode");
		}

		private ProjectVariables _projVars;
		public ProjectVariables ProjVars			
		{
			get { return _projVars; }
			set
			{
				// Setters in this class return early on an unchanged value, so a no-op assignment
				// moves neither the counter nor any notification.
				if (_projVars == value) return;
				_projVars = value;
				// Every changing setter bumps this counter, so a reader that keeps an old
				// StateCounter value can compare it later to spot any change.
				_stateCounter += 1;
				OnPropertyChanged("ProjVars");
			}
		}


		private SelectionMode _selectionMode = SelectionMode.RegionPart;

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



		private bool _allowIndependentCornerOffset;
		public bool AllowIndependentCornerOffset
		{
			get { return _allowIndependentCornerOffset; }
			set
			{
				if (_allowIndependentCornerOffset == value) return;
				_allowIndependentCornerOffset = value;

				// Turning independence on seeds the four corner offsets from the shared C and D
				// offsets, so corners start at the values they were showing. Turning it off keeps
				// the stored values, but the getters fall back to COffset and DOffset.
				if (_allowIndependentCornerOffset)
				{
					_aCOffset = COffset;
					_bCOffset = COffset;
					_aDOffset = DOffset;
					_bDOffset = DOffset;
				}
				
				_stateCounter += 1;
				OnPropertyChanged("AllowIndependentCornerOffset");
				// The corner getters change their result with this flag, so all four are notified.
				OnPropertyChanged("ACOffset");
				OnPropertyChanged("BCOffset");
				OnPropertyChanged("ADOffset");
				OnPropertyChanged("BDOffset");
			}
		}


		private RadialBasisFunctions _thinPlateRadialBasisFunction;
		public RadialBasisFunctions ThinPlateRadialBasisFunction
		{
			get { return _thinPlateRadialBasisFunction; }
			set
			{
				if (_thinPlateRadialBasisFunction == value) return;
				_thinPlateRadialBasisFunction = value;
				_stateCounter += 1;
				OnPropertyChanged("ThinPlateRadialBasisFunction");
				
			}
		}


		private double _centerOffset;
		public double CenterOffset
		{
			get { return _centerOffset; }
			set
			{
				if (_centerOffset == value) return;
				_centerOffset = value;
				_stateCounter += 1;
				OnPropertyChanged("CenterOffset");
				
			}
		}

		private double _aOffset;
		public double AOffset
		{
			get { return _aOffset; }
			set
			{
				if (_aOffset == value) return;
				_aOffset = value;
				_stateCounter += 1;
				OnPropertyChanged("AOffset");
				
			}
		}

		private double _bOffset;
		public double BOffset
		{
			get { return _bOffset; }
			set
			{
				if (_bOffset == value) return;
				_bOffset = value;
				_stateCounter += 1;
				OnPropertyChanged("BOffset");
				
			}
		}

		private double _cOffset;
		public double COffset
		{
			get { return _cOffset; }
			set
			{
				if (_cOffset == value) return;
				_cOffset = value;
				_stateCounter += 1;
				OnPropertyChanged("COffset");
				// ACOffset and BCOffset return COffset while independence is off, so they are
				// notified too.
				OnPropertyChanged("ACOffset");
				OnPropertyChanged("BCOffset");
			}
		}

		private double _dOffset;
		public double DOffset
		{
			get { return _dOffset; }
			set
			{
				if (_dOffset == value) return;
				_dOffset = value;
				_stateCounter += 1;
				OnPropertyChanged("DOffset");
				OnPropertyChanged("ADOffset");
				OnPropertyChanged("BDOffset");
			}
		}


		/// <summary>
		/// Returns COffset unless independent offsets are on. Example: COffset 2 and _aCOffset 5
		/// give 2 with the flag off and 5 with it on.
		/// </summary>
		private double _aCOffset;
		public double ACOffset
		{
			get
			{
				if (AllowIndependentCornerOffset) return _aCOffset;
				return COffset;
			}
			set
			{
				if (_aCOffset == value) return;
				_aCOffset = value;
				_stateCounter += 1;
				OnPropertyChanged("ACOffset");
			}
		}


		private double _bCOffset;
		public double BCOffset
		{
			get
			{
				if (AllowIndependentCornerOffset) return _bCOffset;
				return COffset;
			}
			set
			{
				if (_bCOffset == value) return;
				_bCOffset = value;
				_stateCounter += 1;
				OnPropertyChanged("BCOffset");
			}
		}


		private double _aDOffset;
		public double ADOffset
		{
			get
			{
				if (AllowIndependentCornerOffset) return _aDOffset;
				return DOffset;
			}
			set
			{
				if (_aDOffset == value) return;
				_aDOffset = value;
				_stateCounter += 1;
				OnPropertyChanged("ADOffset");
			}
		}


		private double _bDOffset;
		public double BDOffset
		{
			get
			{
				if (AllowIndependentCornerOffset) return _bDOffset;
				return DOffset;
			}
			set
			{
				if (_bDOffset == value) return;
				_bDOffset = value;
				_stateCounter += 1;
				OnPropertyChanged("BDOffset");
			}
		}


		private Point _centerPoint;
		public Point CenterPoint
		{
			get { return _centerPoint; }
			set
			{
				if (_centerPoint == value) return;
				_centerPoint = value;
				_stateCounter += 1;
				OnPropertyChanged("CenterPoint");
			}
		}

		private Point _aPoint;
		public Point APoint
		{
			get { return _aPoint; }
			set
			{
				if (_aPoint == value) return;
				_aPoint = value;
				_stateCounter += 1;
				OnPropertyChanged("APoint");
				// The distance getter derives from this point, so it is notified as well.
				OnPropertyChanged("CenterToADistance");
			}
		}

		private Point _bPoint;
		public Point BPoint
		{
			get { return _bPoint; }
			set
			{
				if (_bPoint == value) return;
				_bPoint = value;
				_stateCounter += 1;
				OnPropertyChanged("BPoint");
				OnPropertyChanged("CenterToBDistance");
			}
		}

		private Point _cPoint;
		public Point CPoint
		{
			get { return _cPoint; }
			set
			{
				if (_cPoint == value) return;
				_cPoint = value;
				_stateCounter += 1;
				OnPropertyChanged("CPoint");
				OnPropertyChanged("CenterToCDistance");
			}
		}

		private Point _dPoint;
		public Point DPoint
		{
			get { return _dPoint; }
			set
			{
				if (_dPoint == value) return;
				_dPoint = value;
				_stateCounter += 1;
				OnPropertyChanged("DPoint");
				OnPropertyChanged("CenterToDDistance");
			}
		}


		/// <summary>
		/// Starts at C and travels along the axis bearing plus 180, the direction of A, by the
		/// center-to-A distance. Example: axis 0 and A 10 units out puts this corner 10 units from
		/// C on bearing 180.
		/// </summary>
		public Point ACPoint
		{
			get
			{
				return GeoCalcs.MovePoint(_cPoint, RotationAxisAngle + 180, GeoCalcs.Distance(_centerPoint, _aPoint));
			}
		}


		/// <summary>
		/// Same as ACPoint but starting from D.
		/// </summary>
		public Point ADPoint
		{
			get
			{
				return GeoCalcs.MovePoint(_dPoint, RotationAxisAngle + 180, GeoCalcs.Distance(_centerPoint, _aPoint));
			}
		}


		/// <summary>
		/// Starts at C and travels along the axis bearing, the direction of B, by the center-to-B
		/// distance; BDPoint does the same from D.
		/// </summary>
		public Point BCPoint
		{
			get
			{
				return GeoCalcs.MovePoint(_cPoint, RotationAxisAngle, GeoCalcs.Distance(_centerPoint, _bPoint));
			}
		}

		public Point BDPoint
		{
			get
			{
				return GeoCalcs.MovePoint(_dPoint, RotationAxisAngle, GeoCalcs.Distance(_centerPoint, _bPoint));
			}
		}


		/// <summary>
		/// Bearing from the center to the point, normalized by AngleCalcs into the 0 to 360 range.
		/// </summary>
		private double angleToPoint(Point point)
		{
			return AngleCalcs.NormalizeAngle0To360(GeoCalcs.Points2Bearing(CenterPoint, point));
		}


		public double RotationAxisAngle
		{
			// The axis is defined by B, so the getter is simply B's bearing from the center.
			get { return angleToPoint(BPoint); }
			set
			{
				// Distances are captured before any point is overwritten, because the distance
				// getters read the very points rebuilt below.
				double originalDistanceA = CenterToADistance;
				double originalDistanceB = CenterToBDistance;
				double originalDistanceC = CenterToCDistance;
				double originalDistanceD = CenterToDDistance;
				double id = value;
				
				// Fixed layout for axis id: A at id+180, B at id, C at id+270, D at id+90.
				// Example: id 30 puts B at 30, D at 120, A at 210 and C at 300 degrees.
				_aPoint = GeoCalcs.MovePoint(CenterPoint, id + 180, originalDistanceA);
				_bPoint = GeoCalcs.MovePoint(CenterPoint, id, originalDistanceB);
				_cPoint = GeoCalcs.MovePoint(CenterPoint, id + 270, originalDistanceC);
				_dPoint = GeoCalcs.MovePoint(CenterPoint, id + 90, originalDistanceD);
				
				// Fields are written directly, so no per-point notifications are raised here; only
				// RotationAxisAngle is announced.
				_stateCounter += 1;
				OnPropertyChanged("RotationAxisAngle");
			}
		}


		/// <summary>
		/// Straight-line distance in plane coordinates from CenterPoint to APoint; the three
		/// getters below follow the same pattern for B, C and D.
		/// </summary>
		public double CenterToADistance
		{
			get
			{
				double x = APoint.X - CenterPoint.X;
				double y = APoint.Y - CenterPoint.Y;
				return Math.Sqrt(x*x + y*y);
			}
		}

		public double CenterToBDistance
		{
			get
			{
				double x = BPoint.X - CenterPoint.X;
				double y = BPoint.Y - CenterPoint.Y;
				return Math.Sqrt(x*x + y*y);
			}
		}

		public double CenterToCDistance
		{
			get
			{
				double x = CPoint.X - CenterPoint.X;
				double y = CPoint.Y - CenterPoint.Y;
				return Math.Sqrt(x*x + y*y);
			}
		}

		public double CenterToDDistance
		{
			get
			{
				double x = DPoint.X - CenterPoint.X;
				double y = DPoint.Y - CenterPoint.Y;
				return Math.Sqrt(x*x + y*y);
			}
		}



		public void SetSelection(BoundaryLayerVariables boundary, RegionLayerVariables region, RegionPolygon part, ElevationLayerVariables surface)
		{
			// All four selections are replaced together, nulls included. They are announced under
			// WORKING_SELECTION_NAME rather than per property, plus HaveSelectedSurface, which
			// derives from the surface.
			SelectedBoundary = boundary;
			SelectedRegion = region;
			SelectedRegionPart = part;
			SelectedSurface = surface;

			_stateCounter += 1;
			OnPropertyChanged(WORKING_SELECTION_NAME);
			OnPropertyChanged("HaveSelectedSurface");
		}

		public ControlLayerManagement.Models.BoundaryLayerVariables SelectedBoundary
		{
			get; private set;
		}
		public ControlLayerManagement.Models.RegionLayerVariables SelectedRegion
		{
			get; private set;
		}
		public ControlLayerManagement.Models.ElevationLayerVariables SelectedSurface
		{
			get; private set;
		}
		public bool HaveSelectedSurface 
		{ 
			get { return SelectedSurface != null; } 
		}
		
		public ControlLayerManagement.Models.RegionPolygon SelectedRegionPart
		{
			get; private set;
		}

		private GeometryLayerVariables _potentialSelection;

		public GeometryLayerVariables PotentialSelection
		{
			get { return _potentialSelection; }
			set
			{
				if (_potentialSelection == value) return;
				_potentialSelection = value;
				// A new layer clears the part, so a part picked on the previous layer is never
				// left paired with it.
				this.PotentialSelectionPart = null;

				_stateCounter += 1;
				OnPropertyChanged("PotentialSelection");
			}
		}
		public ControlLayerManagement.Models.RegionPolygon PotentialSelectionPart
		{
			get; private set;
		}

		public void SetPotentialSelection(GeometryLayerVariables layer, RegionPolygon part)
		{
			// Returns early only when both layer and part match, so changing just the part still
			// counts as a change. Only PotentialSelection is notified.
			if (_potentialSelection == layer && PotentialSelectionPart == part) return;
			_potentialSelection = layer;
			this.PotentialSelectionPart = part;

			_stateCounter += 1;
			OnPropertyChanged("PotentialSelection");
		}



		private int _utmZone;
		public int UtmZone
		{
			get { return _utmZone; }
			// Unlike the warp settings, the UTM setters notify on every assignment and leave the
			// state counter unchanged.
			set
			{
				_utmZone = value;
				OnPropertyChanged("UtmZone");
			}
		}

		private string _utmNs = "S";
		public string UtmNs
		{
			get { return _utmNs; }
			set
			{
				_utmNs = value;
				OnPropertyChanged("UtmNs");
			}
		}



		private bool _showCutFillSurface;
		public bool ShowCutFillSurface
		{
			get { return _showCutFillSurface; }
			set { if (_showCutFillSurface != value) { _showCutFillSurface = value; _stateCounter += 1; OnPropertyChanged("ShowCutFillSurface"); } }
		}


		private bool _haveWarp;
		public bool HaveWarp
		{
			get { return _haveWarp; }
			set { if (_haveWarp != value) { _haveWarp = value; _stateCounter += 1; OnPropertyChanged("HaveWarp"); } }
		}




		public bool HaveStatistics
		{
			// Depends only on DesignSurfaceStatistics being non-null.
			get { return _designSurfaceStatistics != null; }
		}


		private string _designSurfaceStatistics;
		public string DesignSurfaceStatistics
		{
			get { return _designSurfaceStatistics; }
			set
			{
				// The statistics setters notify on change without bumping the state counter.
				if (_designSurfaceStatistics != value)
				{
					_designSurfaceStatistics = value;
					OnPropertyChanged("DesignSurfaceStatistics");
					OnPropertyChanged("HaveStatistics");
				}
			}
		}

		private string _partStatistics;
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

		private string _mapperId;
		public override string MapperId
		{
			get
			{
				// Falls back to MAPPER_ID_PREFIX whenever the stored id is null, so assigning null
				// restores the default on the next read.
				if (_mapperId == null) _mapperId = MAPPER_ID_PREFIX;
				return _mapperId;
			}
			set
			{
				_mapperId = value;
			}
		}

		/// <summary>
		/// Declared volatile so StateCounter reads see the latest written value from any thread.
		/// </summary>
		protected volatile int _stateCounter = 0;

		public int StateCounter
		{
			get { return _stateCounter; }
		}



		/// <summary>
		/// Starts at 1.0 until the dialog copies the cached ratio in on load.
		/// </summary>
		private double _compactionRatio = 1.0;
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



		protected override BitmapSource CreateThumbview(int width, int height)
		{
			// No thumbnail is produced for this layer.
			return null;
		}


		#region IGeometryLayer Members

		public bool MoveVertex(int vertex, int feature, Point coordinates)
		{
			// An unknown index hits the default branch and returns false with nothing changed;
			// every handled case returns true.
			switch (vertex)
			{
				case VERTEX_CENTER:
				{
					// Dragging the center translates all four outer handles by the same delta, so
					// the gadget moves rigidly. Example: center (10,10) to (12,15) shifts every
					// handle by (2,5).
					double idx = coordinates.X - _centerPoint.X;
					double idy = coordinates.Y - _centerPoint.Y;

					_centerPoint = coordinates;
					_aPoint = new Point(_aPoint.X + idx, _aPoint.Y + idy);
					_bPoint = new Point(_bPoint.X + idx, _bPoint.Y + idy);
					_cPoint = new Point(_cPoint.X + idx, _cPoint.Y + idy);
					_dPoint = new Point(_dPoint.X + idx, _dPoint.Y + idy);

					_stateCounter += 1;
					OnPropertyChanged("CenterPoint");
					OnPropertyChanged("APoint");
					OnPropertyChanged("BPoint");
					OnPropertyChanged("CPoint");
					OnPropertyChanged("DPoint");
				}
				break;

				case VERTEX_A:
					_aPoint = coordinates;
					// A sits at axis+180, so the axis becomes A's bearing minus 180. The
					// RotationAxisAngle setter then rebuilds all four handles at their distances,
					// including A's new one, and bumps the counter. Example: A at bearing 200
					// gives axis 20, putting B at 20, D at 110 and C at 290.
					RotationAxisAngle = AngleCalcs.NormalizeAngle0To360(angleToPoint(_aPoint) - 180);
					OnPropertyChanged("APoint");
					OnPropertyChanged("CenterToADistance");
					break;
				case VERTEX_B:
					_bPoint = coordinates;
					RotationAxisAngle = AngleCalcs.NormalizeAngle0To360(angleToPoint(_bPoint));
					_stateCounter += 1;
					OnPropertyChanged("BPoint");
					OnPropertyChanged("CenterToBDistance");
					break;

				case VERTEX_C:
					_cPoint = coordinates;
					// C sits at axis+270, so the axis is C's bearing plus 90, normalized; D uses
					// minus 90 for the same reason.
					RotationAxisAngle = AngleCalcs.NormalizeAngle0To360(angleToPoint(_cPoint) + 90);
					_stateCounter += 1;
					OnPropertyChanged("CPoint");
					OnPropertyChanged("CenterToCDistance");
					break;
				case VERTEX_D:
					_dPoint = coordinates;
					RotationAxisAngle = AngleCalcs.NormalizeAngle0To360(angleToPoint(_dPoint) - 90);
					_stateCounter += 1;
					OnPropertyChanged("DPoint");
					OnPropertyChanged("CenterToDDistance");
					break;

				default:
					return false;
			}
			return true;
		}


		public bool AddVertex(Point coordinates, int segment)
		{
			// The gadget has a fixed five handles, so adding, inserting and deleting vertices are
			// refused with false.
			return false;
		}

		public bool InsertVertex(int vertex1, int vertex2, Point newPoint)
		{
			return false;
		}

		public bool DeleteVertex(int index)
		{
			return false;
		}

		public GeometryState GetGeometryState()
		{
			// No geometry snapshot is kept, applying one does nothing, and validity reports None.
			return null;
		}

		public void ApplyGeometryState(GeometryState state)
		{
			return;
		}

		public GeometryValidityErrors IsGeometryValid()
		{
			return GeometryValidityErrors.None;
		}
		#endregion



		public Point GetVertex(int vertex)
		{
			switch (vertex)
			{
				case VERTEX_CENTER: return CenterPoint;
				case VERTEX_A: return APoint;
				case VERTEX_B: return BPoint;
				case VERTEX_C: return CPoint;
				case VERTEX_D: return DPoint;
			}
			// Indices outside the five handles yield (0,0) rather than an error.
			return new Point(0,0);
		}


		public int VertexCount { get { return 5; } }


		public void SetHandleLocations(Point centerPoint, Point aPoint, Point bPoint, Point cPoint, Point dPoint)
		{
			// A center X of 0 is read as "never placed", since an unset Point field is (0,0).
			bool firstTimeSet = _centerPoint.X == 0;

			// The points are stored as passed, bypassing RotationAxisAngle, so the right-angle
			// layout is not re-imposed here.
			_centerPoint = centerPoint;
			_aPoint = aPoint;
			_bPoint = bPoint;
			_cPoint = cPoint;
			_dPoint = dPoint;

			_stateCounter += 1;
			OnPropertyChanged("CenterPoint");
			OnPropertyChanged("APoint");
			OnPropertyChanged("BPoint");
			OnPropertyChanged("CPoint");
			OnPropertyChanged("DPoint");
			OnPropertyChanged("CenterToADistance");
			OnPropertyChanged("CenterToBDistance");
			OnPropertyChanged("CenterToCDistance");
			OnPropertyChanged("CenterToDDistance");
			OnPropertyChanged("RotationAxisAngle");
			if (firstTimeSet)
			{
				// Registered only on that first placement, once the center and B exist for the
				// RotationAxisAngle getter to read.
				ControlOverlays.OverlayEditor.InitializeProperties(this, "RotationAxisAngle");
			}
		}

		public void SetWarp(double centerOffset, double aOffset, double bOffset, double cOffset, double dOffset)
		{
			// Writes all five offsets in one step, with a single counter bump instead of five,
			// then notifies each offset property.
			_centerOffset = centerOffset;
			_aOffset = aOffset;
			_bOffset = bOffset;
			_cOffset = cOffset;
			_dOffset = dOffset;

			_stateCounter += 1;
			OnPropertyChanged("CenterOffset");
			OnPropertyChanged("AOffset");
			OnPropertyChanged("BOffset");
			OnPropertyChanged("COffset");
			OnPropertyChanged("DOffset");
		}
	



	}
}
