/*
 * Holds a surface-profile layer: a vertex list with a pivot vertex D between end vertices A and B,
 * the elevation layers sampled under it, and the OxyPlot models that chart it. Map edits come in
 * through MoveVertex, InsertVertex, DeleteVertex and ApplyGeometryState, which keep PointDIndex
 * aligned, clear the cached midpoints, bump the state counter, re-pick layers under D and rebuild
 * the info text. In straight mode, moving an end or setting AngleAB rotates the line about D; once
 * Points is assigned or a vertex inserted, the line is treated as a polyline. Sampling walks the
 * line in ProfileSampleDistance steps, reads elevation or slope from a raster with the chosen
 * weighting method, drops values outside the raster's Z range and can smooth the result with a
 * 7-point filter.
 */
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using MapLib;
using OxyPlot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Mapper;
using System.Windows;
using System.Windows.Media.Imaging;
using Shapes2DHelper;
using ControlOverlays;

namespace ControlProfile

{
    public class ProfileData : LayerVariables, IGeometryLayer
    {
        /// <summary>
        /// Default MapperId, returned whenever no other id has been set.
        /// </summary>
        public const string MAPPER_ID_PREFIX = "Surface Profile";
        private LayerVariablesCollection _elevationLayers;

        /// <summary>
        /// Source for ActiveSurfaces, for the layer search under D and for the surfaces listed for
        /// Layer1 and Layer2.
        /// </summary>
        public LayerVariablesCollection ElevationLayers
        {
            get => _elevationLayers;
            set => setValue(ref _elevationLayers, value, nameof(ElevationLayers));
        }

        /// <summary>
        /// Candidate lines built by SetLines, each carrying its display name and simplified
        /// vertices; the first one's vertices become Points.
        /// </summary>
        private IEnumerable<NamedLine> _lines;

        public IEnumerable<NamedLine> Lines
        {
            get => _lines; set => setValue(ref _lines, value, nameof(Lines));
        }

        /// <summary>
        /// Starts as three NaN points so that indexes 0, 1 and 2 (A, D, B) exist before placement;
        /// FindSurfacesUnder throws while D's X is still NaN.
        /// </summary>
        private List<Point> _points = new List<Point> {new Point(double.NaN,double.NaN),new Point(double.NaN,double.NaN),new Point(double.NaN,double.NaN)};

        public List<Point> Points
        {
            get => _points;
            set
            {
                if (value == null)
                    throw new ArgumentException("Points cannot be null.");

                // Two points become three by inserting their midpoint at index 1, so there is a
                // vertex between the ends to hold D; for example (0,0) and (10,4) gain (5,2). The
                // caller's list is modified and kept as the backing list, not copied.
                if (value.Count < 2)
                    throw new ArgumentException("Points must contain at least 2 points.");
                else if (value.Count == 2)
                {
                    // Insert midpoint between A and B
                    Point a = value[0];
                    Point b = value[1];
                    Point mid = new Point((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);
                    value.Insert(1, mid);
                }
                // Replacing the list clears the midpoint cache, puts D at the middle index Count/2
                // (3 vertices give 1, 4 give 2, 5 give 2) and switches to polyline mode.
                _points = value;
                _potentialPoints = null;
                _stateCounter++;
                PointDIndex = _points.Count / 2;
                IsPolyline = true;
                OnPropertyChanged(nameof(Points));
            } 
        }

        private List<Point> _potentialPoints;

        public List<Point> PotentialPoints
        {
            get
            {
                // Built lazily as one midpoint per segment, so Count-1 points; four vertices give
                // three. Every member here that changes a vertex sets _potentialPoints to null so
                // the next read rebuilds it.
                if (_potentialPoints == null)
                {
                    _potentialPoints = new List<Point>(_points.Count - 1);

                    for (int i = 0; i < _points.Count - 1; i++)
                    {
                        Point p1 = _points[i];
                        Point p2 = _points[i + 1];
                        _potentialPoints.Add(new Point((p1.X+p2.X)/2.0, (p1.Y+p2.Y)/2.0));
                    }
                }
                return _potentialPoints;
            }
        }

        private bool _isPolyline;
        private bool _savitzkyGolayFilter;

        /// <summary>
        /// False at start; the Points setter and InsertVertex set it to true, and this class
        /// assigns it nowhere else. While it is false, moving an end rotates the other end about D
        /// and sampling uses only the direct A to B line.
        /// </summary>
        public bool IsPolyline
        {
            get => _isPolyline;
            private set
            {
                if (_isPolyline != value)
                {
                    _isPolyline = value;
                    OnPropertyChanged(nameof(IsPolyline));
                }
            }
        }

        /// <summary>
        /// Index of D in Points; the start value 1 matches the three-point default list.
        /// </summary>
        public int PointDIndex { get; private set; } = 1;

        /// <summary>
        /// A is always index 0 and B always the last index. These setters write into the list in
        /// place and change neither IsPolyline nor the state counter.
        /// </summary>
        public Point PointA
        {
            get => _points[0];
            set
            {
                _points[0] = value;
                _potentialPoints = null;
                OnPropertyChanged(nameof(PointA));
            }
        }

        public Point PointB
        {
            get => _points[_points.Count - 1];
            set
            {
                _points[_points.Count - 1] = value;
                _potentialPoints = null;
                OnPropertyChanged(nameof(PointB));
            }
        }

        public Point PointD
        {
            get => _points[PointDIndex];
            set
            {
                _points[PointDIndex] = value;
                _potentialPoints = null;
                OnPropertyChanged(nameof(PointD));
            }
        }

        /// <summary>
        /// Step between samples in getDistancesAndValues, and also the full run between the two
        /// slope end points in getSlope.
        /// </summary>
        private double _profileSampleDistance = 10.0;

        public double ProfileSampleDistance
        {
            get => _profileSampleDistance;
            set
            {
                _profileSampleDistance = value;
                OnPropertyChanged(nameof(ProfileSampleDistance));
            }
        }

        /// <summary>
        /// Used only by the None weighting method; 1 reads a single cell, larger values average a
        /// kernel of cells.
        /// </summary>
        private int _profileSampleKernelSize = 1;

        public int ProfileSampleKernelSize
        {
            get => _profileSampleKernelSize;
            set
            {
                _profileSampleKernelSize = value;
                OnPropertyChanged(nameof(ProfileSampleKernelSize));
            }
        }

        private ProfileWeightingMethods _weightingMethod = ProfileWeightingMethods.Bilinear;
        
        public ProfileWeightingMethods WeightingMethod
        {
            get => _weightingMethod;
            set
            {
                _weightingMethod = value;
                OnPropertyChanged(nameof(WeightingMethod));
            }
        }

        public bool SavitzkyGolayFilter
        {
            get => _savitzkyGolayFilter;
            set
            {
                _savitzkyGolayFilter = value;
                OnPropertyChanged(nameof(SavitzkyGolayFilter));
            }
        }

        /// <summary>
        /// In polyline mode, the sum of all segment lengths; in straight mode, only the direct A to
        /// B length, even if Points holds extra vertices.
        /// </summary>
        public double DistanceAB
        {
            get
            {
                if (IsPolyline)
                {
                    double dist = 0;
                    for (int i = 0; i < Points.Count - 1; i++)
                        dist += GeoCalcs.Distance(Points[i], Points[i + 1]);

                    return dist;
                }
                else
                    return GeoCalcs.Distance(PointA, PointB);
            }
        }

        /// <summary>
        /// Straight distance from A to D, whatever vertices lie between them.
        /// </summary>
        public double DistanceAD
        {
            get => GeoCalcs.Distance(PointA, PointD);
        }

        public double DistanceBD
        {
            get => GeoCalcs.Distance(PointB, PointD);
        }

        private double _angleAB;

        public double AngleAB
        {
            get => _angleAB;
            // Rebuilds both ends around D so that each keeps its distance from D. The argument
            // expressions are evaluated before each setter runs, so DistanceAD and DistanceBD are
            // still measured from the old ends.
            set
            {
                _angleAB = value;
                // AngleAB is turned into the rotation angle used by RotatePointDeg: AngleAB 30
                // gives 60, so B is placed at 60 degrees from D and A at 240, opposite it.
                double angle = 90 - _angleAB;
                var ptD = PointD;
                PointA = Utility.RotatePointDeg(ptD, DistanceAD, angle + 180);
                PointB = Utility.RotatePointDeg(ptD, DistanceBD, angle);

                _stateCounter++;
                OnPropertyChanged(nameof(AngleAB));
                OnPropertyChanged(nameof(PointA));
                OnPropertyChanged(nameof(PointB));
                OnPropertyChanged(nameof(Points));
                OnPropertyChanged(nameof(ProfileInfo));
                UpdateProfileInfo();
            }
        }

        public string ProfileInfo { get; private set; } = string.Empty;

        private ElevationLayerVariables _layer1;

        public ElevationLayerVariables Layer1
        {
            get => _layer1;
            set
            {
                // Fires only when the reference changes; it bumps the counter and rebuilds
                // ProfileInfo, whose header is this layer's name.
                if (!ReferenceEquals(_layer1, value))
                {
                    _layer1 = value;
                    _stateCounter++;
                    OnPropertyChanged(nameof(Layer1));
                    OnPropertyChanged(nameof(ProfileInfo));
                    UpdateProfileInfo();
                }
            }
        }

        private ElevationLayerVariables _layer2;

        public ElevationLayerVariables Layer2
        {
            get => _layer2;
            set
            {
                // Unlike Layer1, this setter does not rebuild ProfileInfo; UseTwoLayers and the
                // vertex edits do that.
                if (!ReferenceEquals(_layer2, value))
                {
                    _layer2 = value;
                    _stateCounter++;
                    OnPropertyChanged(nameof(Layer2));
                }
            }
        }

        private bool _useTwoLayers;

        public bool UseTwoLayers
        {
            get => _useTwoLayers;
            set
            {
                // Always notifies and bumps the counter, even if the value is unchanged. Turning
                // it off also drops the secondary axis; turning it on while both layer slots hold
                // the same layer clears Layer2 so the two series differ.
                _useTwoLayers = value;
                _stateCounter++;
                OnPropertyChanged(nameof(UseTwoLayers));
                OnPropertyChanged(nameof(ProfileInfo));
                if (!_useTwoLayers)
                    UseSecondaryAxis = false;
                else if(ReferenceEquals(Layer1, Layer2))
                    Layer2 = null;
                UpdateProfileInfo();
            }
        }

        public bool HasTwoLayersUnder
        {
            // Counts every active surface in ElevationLayers, not only the ones with data at D.
            get => ActiveSurfaces.Count>1;
        }

        private bool _useSecondaryAxis;

        public bool UseSecondaryAxis
        {
            get => _useSecondaryAxis;
            set
            {
                if(_useSecondaryAxis!=value)
                {
                    _useSecondaryAxis = value;
                    OnPropertyChanged(nameof(UseSecondaryAxis));
                }
            }
        }

        private bool _autoselectLayer = true;
        
        public bool AutoselectLayer
        {
            get => _autoselectLayer;
            set
            {
                // Switching it on at once re-picks layers under D, which throws while D is still
                // unset.
                if(_autoselectLayer!=value)
                {
                    _autoselectLayer = value;
                    OnPropertyChanged(nameof(AutoselectLayer));
                    if(_autoselectLayer)
                        FindSurfacesUnder();
                }
            }
        }

        private int _utmZone;

        public int UtmZone
        {
            get => _utmZone;
            set
            {
                _utmZone = value;
                OnPropertyChanged(nameof(UtmZone));
            }
        }

        private string _utmNs = "S";

        public string UtmNs
        {
            get => _utmNs;
            set
            {
                _utmNs = value;
                OnPropertyChanged(nameof(UtmNs));
            }
        }

        private PlotModel _plotModelAbsolute;

        /// <summary>
        /// Built on first read with three axes keyed X, Y1 and Y2. The right-hand Y2 axis starts
        /// hidden. The axis titles take the length unit current at creation, so they keep that unit
        /// until the model is replaced.
        /// </summary>
        public PlotModel PlotModelAbsolute
        {
            get
            {
                if(_plotModelAbsolute==null)
                {
                    _plotModelAbsolute = new PlotModel();

                    // Add an axis (required to draw a line)
                    string xaxisTitle = $"A --> B Distance ({Units.CurrentLengthUnitAbbreviation()})";
                    _plotModelAbsolute.Axes.Add(new OxyPlot.Axes.LinearAxis
                    {
                        Title = xaxisTitle,
                        Position = OxyPlot.Axes.AxisPosition.Bottom
                    });

                    string yaxisTitle = $"Value ({Units.CurrentLengthUnitAbbreviation()})";
                    _plotModelAbsolute.Axes.Add(new OxyPlot.Axes.LinearAxis
                        {
                            Title = yaxisTitle,
                            Position = OxyPlot.Axes.AxisPosition.Left
                        });

                    _plotModelAbsolute.Axes.Add(new OxyPlot.Axes.LinearAxis { Position = OxyPlot.Axes.AxisPosition.Right });
                    _plotModelAbsolute.Axes[2].IsAxisVisible = false;
                    _plotModelAbsolute.Axes[0].Key = "X";
                    _plotModelAbsolute.Axes[1].Key = "Y1";
                    _plotModelAbsolute.Axes[2].Key = "Y2";
                    // The handler this attaches has an empty body.
                    _plotModelAbsolute.Axes[1].AxisChanged += profileData_AxisChanged;
                }

                return _plotModelAbsolute;
            }
            set
            {
                _plotModelAbsolute = value;
                OnPropertyChanged(nameof(PlotModelAbsolute));
            }
        }

        private void profileData_AxisChanged(object sender, OxyPlot.Axes.AxisChangedEventArgs e)
        {

        }

        private PlotModel _plotModelSlope;

        /// <summary>
        /// Built on first read with the same X, Y1 and Y2 layout as the absolute model, with the
        /// left axis in percent slope.
        /// </summary>
        public PlotModel PlotModelSlope
        {
            get
            {
                if(_plotModelSlope == null )
                {
                    _plotModelSlope = new PlotModel();

                    // Add an axis (required to draw a line)
                    string xaxisTitle = $"A --> B Distance ({Units.CurrentLengthUnitAbbreviation()})";
                    _plotModelSlope.Axes.Add(new OxyPlot.Axes.LinearAxis
                    {
                        Title = xaxisTitle,
                        Position = OxyPlot.Axes.AxisPosition.Bottom
                    });

                    _plotModelSlope.Axes.Add(new OxyPlot.Axes.LinearAxis
                        {
                            Title = $"Slope (%)",
                            Position = OxyPlot.Axes.AxisPosition.Left
                        });

                    _plotModelSlope.Axes.Add(new OxyPlot.Axes.LinearAxis { Position = OxyPlot.Axes.AxisPosition.Right });
                    _plotModelSlope.Axes[2].IsAxisVisible = false;
                    _plotModelSlope.Axes[0].Key = "X";
                    _plotModelSlope.Axes[1].Key = "Y1";
                    _plotModelSlope.Axes[2].Key = "Y2";
                }

                return _plotModelSlope;
            }
            set
            {
                _plotModelSlope = value;
                OnPropertyChanged(nameof(PlotModelSlope));
            }
        }

        private bool _lockAbsoluteYAxis;

        /// <summary>
        /// Stored and notified only; nothing in this class reads it.
        /// </summary>
        public bool LockAbsoluteYAxis
        {
            get => _lockAbsoluteYAxis; set
            {
                _lockAbsoluteYAxis = value;
                OnPropertyChanged(nameof(LockAbsoluteYAxis));
            }
        }

        private bool _lockAbsoluteY2Axis;

        public bool LockAbsoluteY2Axis
        {
            get => _lockAbsoluteY2Axis; set
            {
                _lockAbsoluteY2Axis = value;
                OnPropertyChanged(nameof(LockAbsoluteY2Axis));
            }
        }

        /// <summary>
        /// Builds a new list on each read; LINQ Cast throws InvalidCastException if any active
        /// layer is not an ElevationLayerVariables.
        /// </summary>
        public List<ElevationLayerVariables> ActiveSurfaces => ElevationLayers.GetActive().Cast<ElevationLayerVariables>().ToList();
        
        private string _mapperId;

        public override string MapperId
        {
            get
            {
                // Falls back to the prefix on each read while the id is null, so setting null
                // restores the default.
                if (_mapperId == null)
                    _mapperId = MAPPER_ID_PREFIX;
                return _mapperId;
            }
            set { _mapperId = value; }
        }

        /// <summary>
        /// Incremented on geometry and layer changes so that readers can compare it with a stored
        /// count to tell whether the profile changed.
        /// </summary>
        protected volatile int _stateCounter;
        public int StateCounter => _stateCounter;

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            return null;
        }

        /// <summary>
        /// Returns false only for an index outside Points. Moving D drags the whole line; moving an
        /// end in straight mode swings the other end about D; any other vertex just moves. Each
        /// branch sends its own change notices, then Points and ProfileInfo are refreshed.
        /// </summary>
        public bool MoveVertex(int vertex, int feature, Point coordinates)
        {
            if (vertex < 0 || vertex >= Points.Count)
                return false;

            _potentialPoints = null;
            _stateCounter++;
            double dX, dY, newAngle;
            // D is tested before the end cases. Moving D from (5,5) to (7,4) gives an offset of
            // (2,-1) that is added to every other vertex, so the shape is kept; layers are then
            // re-picked at the new D.
            if (vertex == PointDIndex)
            {
                Point ptD = PointD;
                dX = coordinates.X - ptD.X;
                dY = coordinates.Y - ptD.Y;

                for(int i = 0; i < Points.Count; i++)
                {
                    if (i == PointDIndex)
                        Points[i] = coordinates;
                    else
                    {
                        Point pt = Points[i];
                        pt.X += dX;
                        pt.Y += dY;
                        Points[i] = pt;
                    }
                }

                FindSurfacesUnder();
                OnPropertyChanged(nameof(PointD));
                OnPropertyChanged(nameof(PointA));
                OnPropertyChanged(nameof(PointB));
            }
            else if (vertex == 0)
            {
                // In straight mode, B is placed on the far side of D along the direction from A to
                // D, at its old distance BD, so A, D and B stay in one line.
                PointA = coordinates;
                if (!IsPolyline)
                {
                    var ptD = PointD;
                    dX = ptD.X - coordinates.X;
                    dY = ptD.Y - coordinates.Y;
                    // Atan2 gives -180 to 180 degrees, and AngleAB is 90 minus that, wrapped: a
                    // newAngle of 120 gives -30, stored as 330.
                    newAngle = UnitConversions.Rad2Deg(Math.Atan2(dY, dX));
                    PointB = Utility.RotatePointDeg(ptD, DistanceBD, newAngle);
                    _angleAB = 90 - newAngle;
                    if (_angleAB < 0)
                        _angleAB += 360;
                    else if (_angleAB > 360)
                        _angleAB -= 360;
                }

                OnPropertyChanged(nameof(PointA));
                if (!IsPolyline)
                {
                    OnPropertyChanged(nameof(PointB));
                    OnPropertyChanged(nameof(AngleAB));
                }
                    
            }
            else if (vertex == Points.Count - 1)
            {
                // Mirrors the A case: the direction runs from D to the new B, and A is placed
                // opposite at its old distance AD.
                PointB = coordinates;
                if (!IsPolyline)
                {
                    Point ptD = PointD;
                    dX = coordinates.X - ptD.X;
                    dY = coordinates.Y - ptD.Y;
                    newAngle = UnitConversions.Rad2Deg(Math.Atan2(dY, dX));
                    PointA = Utility.RotatePointDeg(ptD, DistanceAD, newAngle + 180);
                    _angleAB = 90 - newAngle;
                    if (_angleAB < 0)
                        _angleAB += 360;
                    else if (_angleAB > 360)
                        _angleAB -= 360;
                }

                OnPropertyChanged(nameof(PointB));
                if (!IsPolyline)
                {
                    OnPropertyChanged(nameof(PointA));
                    OnPropertyChanged(nameof(AngleAB));
                }
            }
            else
                Points[vertex] = coordinates;

            OnPropertyChanged(nameof(Points));
            UpdateProfileInfo();
            return true;
        }

        public bool AddVertex(Point coordinates, int segment)
        {
            return false;
        }

        /// <summary>
        /// Puts newPoint after vertex1, which must have a following vertex. Any insertion makes the
        /// line a polyline.
        /// </summary>
        public bool InsertVertex(int vertex1, int vertex2, Point newPoint)
        {
            if (vertex1 < 0 || vertex1 >= Points.Count - 1)
                return false;

            Points.Insert(vertex1 + 1, newPoint);
            _potentialPoints = null;
            _stateCounter++;
            bool recalcPtD = false;
            // D shifts only when the new point lands before it: with [A,D,B], inserting after 0
            // moves D to index 2 and re-picks layers; inserting after 1 leaves D at 1.
            if (vertex1 < PointDIndex)
            {
                PointDIndex++;
                recalcPtD = true;
            }

            if (recalcPtD)
            {
                FindSurfacesUnder();
                OnPropertyChanged(nameof(PointD));
            }

            OnPropertyChanged(nameof(Points));
            IsPolyline = true;
            UpdateProfileInfo();
            return true;
        }

        /// <summary>
        /// Removes the vertex, then moves PointDIndex so that it still points at a vertex inside
        /// the list. Notices for A, B and AngleAB go out only when an end was removed.
        /// </summary>
        public bool DeleteVertex(int index)
        {
            bool aRemoved = index == 0;
            bool bRemoved = index == Points.Count - 1;
            
            Points.RemoveAt(index);
            _potentialPoints = null;
            _stateCounter++;

            bool recalcPtD = false;
            // With [A,X,D,Y,B] and D at 2, removing index 0 or D itself gives 1, so the vertex
            // before a removed D takes its role. The decrement is clamped at 1 to keep D off index
            // 0.
            if(index<=PointDIndex)
            {
                PointDIndex--;
                if (PointDIndex <= 0)
                    PointDIndex = 1;
                recalcPtD = true;
            }
            else if (PointDIndex == Points.Count - 1)
            {
                // Reached when a later vertex was removed and D is now last, as when B is removed
                // from [A,D,B]; D steps back one index.
                PointDIndex--;
                recalcPtD = true;
            }

            if(recalcPtD)
            {
                FindSurfacesUnder();
                OnPropertyChanged(nameof(PointD));
            }
                
            if (aRemoved)
                OnPropertyChanged(nameof(PointA));
            if (bRemoved)
                OnPropertyChanged(nameof(PointB));
            if (aRemoved || bRemoved)
                OnPropertyChanged(nameof(AngleAB));
            // IsPolyline has not changed here; the notice only asks bound views to read it again
            // when few vertices remain.
            if (Points.Count < 4)
                OnPropertyChanged(nameof(IsPolyline));
            OnPropertyChanged(nameof(Points));
            UpdateProfileInfo();
            return true;
        }

        public GeometryState GetGeometryState()
        {
            // Copies the vertex list so that later edits do not alter the saved state.
            return new ProfileState
            {
                Vertices = new List<Point>(Points),
                PointDIndex = PointDIndex
            };        
        }

        public void ApplyGeometryState(GeometryState state)
        {
            // Refills the existing list rather than replacing it, so anything holding the Points
            // reference sees the restored vertices. Then every geometry notice is raised and
            // layers under D are re-picked.
            ProfileState ps = state as ProfileState;
            Points.Clear();
            Points.AddRange(ps.Vertices);
            PointDIndex = ps.PointDIndex;
            _stateCounter++;
            _potentialPoints = null;
            FindSurfacesUnder();
            OnPropertyChanged(nameof(PointA));
            OnPropertyChanged(nameof(PointB));
            OnPropertyChanged(nameof(PointD));
            OnPropertyChanged(nameof(AngleAB));
            OnPropertyChanged(nameof(Points));
            UpdateProfileInfo();
        }

        public GeometryValidityErrors IsGeometryValid()
        {
            return GeometryValidityErrors.None;
        }

        public Point GetVertex(int vertex)
        {
            // An index outside the list gives (0,0) rather than an exception.
            if (vertex < 0 || vertex >= Points.Count)
                return new Point(0, 0);
            return Points[vertex];
        }

        public int VertexCount => Points.Count;

        /// <summary>
        /// Finds, in the order GetActiveRealSurfaces returns them, the first two layers with an
        /// elevation at D. With AutoselectLayer on, they go into Layer1 and Layer2. The result
        /// tells whether either layer slot is filled, even if nothing was changed.
        /// </summary>
        public bool FindSurfacesUnder()
        {
            Point point = PointD;
            if (double.IsNaN(point.X))
                throw new InvalidOperationException("PointD wasn't set");

            ElevationLayerVariables topSurface = null;
            ElevationLayerVariables secondarySurface = null;
            var layers = ElevationLayers.GetActiveRealSurfaces(false);
            // The loop stops once a second layer is found, so later layers are never queried.
            foreach(var layer in layers.Where(layer => layer.GetElevation(point,true).HasValue))
            {
                if (topSurface == null)
                    topSurface = layer;
                else if (secondarySurface == null)
                {
                    secondarySurface = layer;
                    break;
                }
            }

            if (AutoselectLayer)
            {
                if (!ReferenceEquals(Layer1, topSurface) && topSurface != null)
                {
                    // In two-layer mode, a top surface that already sits in Layer2 is not copied
                    // into Layer1, so the two slots never hold the same layer through this path.
                    if (!UseTwoLayers || !ReferenceEquals(topSurface, Layer2))
                    {
                        Layer1 = topSurface;
                        OnPropertyChanged(nameof(Layer1));
                    }
                }
                // The second surface goes into Layer2 only if it differs from the Layer1 just
                // chosen; a null result never clears a slot that is already filled.
                if (!ReferenceEquals(Layer2, secondarySurface) && secondarySurface != null && !ReferenceEquals(secondarySurface, Layer1))
                {
                    Layer2 = secondarySurface;
                    OnPropertyChanged(nameof(Layer2));
                }
            }

            return Layer1 != null || Layer2 != null;
        }

        public void UpdateProfileInfo()
        {
            ProfileInfo = formatProfileInfo();
            OnPropertyChanged(nameof(ProfileInfo));
        }

        private string formatProfileInfo()
        {
            // With no Layer1 the text is empty. Otherwise it shows the end coordinates, the
            // elevations converted from meters to the chosen unit or N/A, the length, the slope,
            // and the angle in straight mode. The same block repeats for Layer2 in two-layer mode.
            if (Layer1 == null)
                return string.Empty;

            StringBuilder sb = new StringBuilder();
            Point ptA = PointA;
            Point ptB = PointB;
            double? valueA = Layer1.GetElevation(ptA, true);
            double? valueB = Layer1.GetElevation(ptB, true);

            sb.AppendLine(Layer1.DisplayName);
            sb.AppendLine(string.Format("Point A: {0:N2}, {1:N2}, {2}", PointA.X, PointA.Y, valueA.HasValue ? Units.Meters2ChosenLengthUnits(valueA.Value).ToString("N2") : "N/A"));
            sb.AppendLine(string.Format("Point B: {0:N2}, {1:N2}, {2}", PointB.X, PointB.Y, valueB.HasValue ? Units.Meters2ChosenLengthUnits(valueB.Value).ToString("N2") : "N/A"));
            sb.AppendLine("Separation: " + Units.FormatAsChosenLengthUnits(DistanceAB,"N2"));
            if (valueA.HasValue && valueB.HasValue)
            {
                // Slope is the drop from A to B over the full length: A at 105 and B at 100 over
                // 250 gives 2.000%. A positive value means B is lower.
                sb.AppendLine(string.Format("Slope: {0:N3}% (between A and B)", (valueA - valueB) / DistanceAB * 100));
            }
            if (!IsPolyline)
                sb.Append("Angle: " + Math.Round(AngleAB,2) + " deg");

            if (UseTwoLayers && Layer2 != null)
            {
                valueA = Layer2.GetElevation(ptA, true);
                valueB = Layer2.GetElevation(ptB, true);

                sb.AppendLine();
                sb.AppendLine(Layer2.DisplayName);
                sb.AppendLine(String.Format("Point A: {0:N2}, {1:N2}, {2}", PointA.X, PointA.Y, valueA.HasValue ? Units.Meters2ChosenLengthUnits(valueA.Value).ToString("N2") : "N/A"));
                sb.AppendLine(String.Format("Point B: {0:N2}, {1:N2}, {2}", PointB.X, PointB.Y, valueB.HasValue ? Units.Meters2ChosenLengthUnits(valueB.Value).ToString("N2") : "N/A"));
                if (valueA.HasValue && valueB.HasValue)
                {
                    sb.AppendLine(string.Format("Slope: {0:N3}% (between A and B)", (valueA - valueB) / DistanceAB * 100));
                }
            }

            return sb.ToString();
        }

        public List<PointData> GetDistancesAndElevations(RasterStoreFast raster)
        {
            // Discards the min and max that the shared sampler reports.
            return getDistancesAndValues(out _, out _, (pt, ang)=>getElevationValue(raster, pt, ang));
        }

        private List<PointData> getDistancesAndValues(out double min, out double max, Func<Point,double,double?> getValue)
        {
            // min and max start at the opposite extremes, so if no sample has a value they come
            // back as Double.MaxValue and Double.MinValue. They are taken from the raw values,
            // before any smoothing.
            double increment = ProfileSampleDistance;
            List<PointData> data = new List<PointData>();
            min = Double.MaxValue;
            max = Double.MinValue;

            double cumulativeDistance = 0;
            double segmentDistance;
            double compassAngleAtNewPoint = 0;
            List<Point> pointsToDraw;
            // Straight mode samples only the direct A to B line. Polyline mode walks the live
            // Points list itself, not a copy.
            if (!IsPolyline)
            {
                pointsToDraw = new List<Point> {PointA, PointB};
            }
            else
                pointsToDraw = Points;

            double? elevation;
            var linePts = pointsToDraw;
            Point pt3;
            Point pt1 = linePts[0];
            for (int i = 0; i < linePts.Count - 1; i++)
            {
                Point ptA = linePts[i];
                Point ptB = linePts[i + 1];
                // Each segment yields Floor(length/increment) samples, starting at its first
                // vertex. A 25-long segment with increment 10 gives samples at 0 and 10; a segment
                // shorter than the increment gives none.
                int parts = (int) Math.Floor(GeoCalcs.Distance(ptA, ptB) / increment);
                compassAngleAtNewPoint = GeoCalcs.Points2Bearing(ptA, ptB);

                for (int j = 0; j < parts; j++)
                {
                    pt3 = GeoCalcs.MovePoint(ptA, compassAngleAtNewPoint, (j) * increment);
                    // The first sample of a segment is measured from the last sample taken, so the
                    // cumulative distance runs along chords across vertices. The very first sample
                    // coincides with linePts[0], has distance 0 and is skipped by the check below.
                    if (j == 0)
                        segmentDistance = GeoCalcs.Distance(pt1, pt3);
                    else
                        segmentDistance = increment;

                    if (segmentDistance == 0)
                        continue;

                    cumulativeDistance += segmentDistance;

                    elevation = getValue(pt3, compassAngleAtNewPoint);
                    data.Add(new PointData {X = pt3.X, Y = pt3.Y, Distance = cumulativeDistance, Value = elevation});
                    if (elevation.HasValue)
                    {
                        double elevValue = elevation.Value;
                        min = Math.Min(min, elevValue);
                        max = Math.Max(max, elevValue);
                    }

                    pt1 = pt3;
                }
            }

            // The last vertex is always added. In the 25-long example, the sample at 10 has
            // distance 10 and the end point follows at 25. It reuses the last segment's bearing,
            // or 0 if no segment was walked.
            pt3 = linePts[pointsToDraw.Count - 1];
            segmentDistance = GeoCalcs.Distance(pt1, pt3);
            cumulativeDistance += segmentDistance;
            elevation = getValue(pt3, compassAngleAtNewPoint);
            data.Add(new PointData {X = pt3.X, Y = pt3.Y, Distance = cumulativeDistance, Value = elevation});
            if (elevation.HasValue)
            {
                double elevValue = elevation.Value;
                min = Math.Min(min, elevValue);
                max = Math.Max(max, elevValue);
            }

            if (SavitzkyGolayFilter)
                data = applySavitzkyGolayFilter(data);

            return data;
        }

        private double? getElevationValue(RasterStoreFast raster, Point point, double segmentAngle)
        {
            // Reads one value with the configured weighting method and rejects anything outside
            // the raster's Z statistics range.
            var grid = raster.Grid;
            var env = raster.Envelope;
            var nv = raster.NullValue;
            var min = raster.ZStatistics.Minimum;
            var max = raster.ZStatistics.Maximum;
            // Width passed to the inline-regression sampler, in meters per the existing note.
            double regWidth = 10.0; //meters
            double value;
            switch (WeightingMethod)
            {
                case ProfileWeightingMethods.Bilinear:
                    value = RasterMorphs.GetRasterValueClosestQuad(raster, point);
                    break;
                case ProfileWeightingMethods.InlineRegression:
                    value = RasterMorphs.GetRasterValueInlineRegressionWeighted(raster, point, segmentAngle, regWidth);
                    break;
                case ProfileWeightingMethods.ClosestTriangle:
                    value = RasterMorphs.GetRasterValueClosestTriangle(raster, point.X, point.Y);
                    break;
                case ProfileWeightingMethods.None:
                default:
                    value = ProfileSampleKernelSize == 1
                        ? RasterMorphs.GetRasterValue(grid, env, nv, point.X, point.Y)
                        : RasterMorphs.GetRasterValueKernelAveraged(grid, env, nv, point.X, point.Y,
                            ProfileSampleKernelSize);
                    break;
            }

            // Written with negated comparisons so that a NaN value, which fails both tests, also
            // returns null.
            if (!(value >= min) || !(value <= max))
                return null;

            return value;
        }

        public List<PointData> GetDistancesAndSlopes(RasterStoreFast raster, out double min, out double max)
        {
            // Unlike the elevation call, this one passes the min and max of the slope values back
            // to the caller.
            return getDistancesAndValues(out min, out max, (pt,ang)=>getSlope(raster, pt, ang));
        }
        
        /// <summary>
        /// Percent slope at a point, from two readings half a sample step before and after it along
        /// the segment bearing. An end reading outside the raster range falls back to the centre
        /// reading and position.
        /// </summary>
        private double? getSlope(RasterStoreFast raster, Point point, double angle)
        {
            var grid = raster.Grid;
            var env = raster.Envelope;
            var nv = raster.NullValue;
            var cs = raster.CellWidth;
            var min = raster.ZStatistics.Minimum;
            var max = raster.ZStatistics.Maximum;
            // The centre is always read with a plain single-cell lookup, whatever weighting method
            // is chosen.
            double value = RasterMorphs.GetRasterValue(grid, env, nv, point.X, point.Y);
            if (value < min || value > max)
                return null;

            double sep = ProfileSampleDistance;

            double ptStart;
            double ptEnd;

            // With ProfileSampleDistance 10, the end points lie 5 behind and 5 ahead, a run of 10;
            // readings 102 and 101 give 100*(102-101)/10 = 10%.
            Point end1 = GeoCalcs.MovePoint(point, angle, -0.5 * sep);
            Point end2 = GeoCalcs.MovePoint(point, angle, 0.5 * sep);

            switch (WeightingMethod)
            {
                case ProfileWeightingMethods.Bilinear:
                    ptStart = RasterMorphs.GetRasterValueClosestQuad(raster, end1);
                    ptEnd = RasterMorphs.GetRasterValueClosestQuad(raster, end2);
                    break;
                case ProfileWeightingMethods.InlineRegression:
                    ptStart = RasterMorphs.GetRasterValueInlineRegressionWeighted(raster, end1, angle, sep);
                    ptEnd = RasterMorphs.GetRasterValueInlineRegressionWeighted(raster, end2, angle, sep);
                    break;
                case ProfileWeightingMethods.ClosestTriangle:
                    ptStart = RasterMorphs.GetRasterValueClosestTriangle(grid, env, cs, nv, end1.X, end1.Y);
                    ptEnd = RasterMorphs.GetRasterValueClosestTriangle(grid, env, cs, nv, end2.X, end2.Y);
                    break;
                case ProfileWeightingMethods.None:
                default:
                    if (ProfileSampleKernelSize == 1)
                    {
                        ptStart = RasterMorphs.GetRasterValue(grid, env, nv, end1.X, end1.Y);
                        ptEnd = RasterMorphs.GetRasterValue(grid, env, nv, end2.X, end2.Y);
                    }
                    else
                    {
                        ptStart = RasterMorphs.GetRasterValueKernelAveraged(grid, env, nv, end1.X, end1.Y, ProfileSampleKernelSize);
                        ptEnd = RasterMorphs.GetRasterValueKernelAveraged(grid, env, nv, end2.X, end2.Y, ProfileSampleKernelSize);
                    }
                    break;
            }

            Point start;
            double startValue;
            // If one end reading is out of range, the centre stands in for it and the run is
            // halved: a start of 102 with a centre of 101.5 over 5 gives 10%. Start minus end
            // makes the slope positive when ground falls toward B.
            if (ptStart >= min && ptStart <= max)
            {
                start = end1;
                startValue = ptStart;
            }
            else
            {
                start = point;
                startValue = value;
            }
           
            Point end;
            double endValue;
            if (ptEnd >= min && ptEnd <= max)
            {
                end = end2;
                endValue = ptEnd;
            }
            else
            {
                end = point;
                endValue = value;
            }
            //slope = 100*rise/run
            return 100.0 * (startValue - endValue) / GeoCalcs.Distance(start, end);
        }

        /// <summary>
        /// Seven weights centred on the sample, summing to 21. Each output is divided by the sum of
        /// the weights actually used, so weights of missing values drop out.
        /// </summary>
        private readonly double[] _coeffs = new []{-2.0, 3.0, 6.0, 7.0, 6.0, 3.0, -2.0};

        private List<PointData> applySavitzkyGolayFilter(List<PointData> data)
        {
            //https://sciencing.com/do-savitzky-golay-smoothing-5973536.html
            if (data == null || data.Count <= 3)
                return data;

            List<PointData> smoothed = new List<PointData>(data.Count);
            // Pads each end by mirroring three inner points. For five points d0 to d4, the padded
            // list is d3,d2,d1,d0,d1,d2,d3,d4,d3,d2,d1, so each output uses three neighbours on
            // each side.
            List<PointData> dataWithPadding = new List<PointData>(data.Count + 4)
            {
                data[3],
                data[2],
                data[1]
            };
            foreach (var d in data)
                dataWithPadding.Add(d);
            dataWithPadding.Add(data[data.Count-2]);
            dataWithPadding.Add(data[data.Count-3]);
            dataWithPadding.Add(data[data.Count-4]);
            for (int i = 0; i < data.Count; i++)
            {
                double smoothedValue = 0;
                double weights = 0;
                void accumPoint(double weight, double? value)
                {
                    if (!value.HasValue)
                        return;

                    weights += weight;
                    smoothedValue += weight * value.Value;
                }
                var current = dataWithPadding[i + 3];
                accumPoint(_coeffs[0],dataWithPadding[i].Value);
                accumPoint(_coeffs[1],dataWithPadding[i+1].Value);
                accumPoint(_coeffs[2],dataWithPadding[i+2].Value);
                accumPoint(_coeffs[3],current.Value);
                accumPoint(_coeffs[4],dataWithPadding[i+4].Value);
                accumPoint(_coeffs[5],dataWithPadding[i+5].Value);
                accumPoint(_coeffs[6],dataWithPadding[i+6].Value);
                // If only the negative outer weights found values, the weight sum is not positive
                // and the smoothed value becomes null instead of a division.
                double? value = weights <= 0 ? null : smoothedValue / weights;

                smoothed.Add(new PointData{X = current.X, Y = current.Y, Distance = current.Distance, Value = value});
            }

            return smoothed;
        }

        /// <summary>
        /// Builds lines from the selected exportable items. If none yields a path of at least two
        /// points, it places a default straight profile in the middle of the map view instead.
        /// </summary>
        internal void SetLines(MapControl mapper, List<IExportAsLinework> selected = null)
        {
            var els = selected?.SelectMany(p => p.ExportAsLinework().Select(l => new NamedLine(l.Label, l.Path.To2dPoints()))).Where(p => p.Points.CountIsGreaterOrEqualTo(2)).ToList();

            if (els != null && els.Any())
            {
                foreach (var path in els.AsEnumerable().Reverse())
                {   
                    // Paths of 1000 or more points are simplified with tolerance 2; smaller paths
                    // are passed with tolerance 0.
                    path.Points = LineSimplifier.DouglasPeuckerReduction(path.Points, (path.Points.CountIsGreaterOrEqualTo(1000)) ? 2 : 0);
                    // Walking backwards numbers duplicates from the end: three lines named Road
                    // become Road, Road [1] and Road [2], because each renamed line stops
                    // matching. The length suffix is added after this.
                    if(els.Count(l=>l.Name==path.Name)>1)
                        path.Name += $" [{els.Count(l => l.Name == path.Name)-1}]";
                    path.Name += " (" + Units.FormatAsChosenLengthUnits(PolyLineUtils.Length(path.Points), "N0")+")";
                }
                Lines = els.ToList();
                // Goes through the Points setter, so the first line's own list becomes the profile
                // geometry; a two-point line gains a midpoint in that shared list.
                Points = els.First().Points;
                return;
            }
            
            // The default profile is centred on the view, with each end one sixth of the shorter
            // view side from the centre: a 600 by 300 view puts A and B 50 from D, 100 apart.
            double xc = (mapper.ViewCoordinatesReal.Left + mapper.ViewCoordinatesReal.Right) / 2;
            double yc = (mapper.ViewCoordinatesReal.Bottom + mapper.ViewCoordinatesReal.Top) / 2;
            double hw = Math.Min(mapper.ViewCoordinatesReal.Width, mapper.ViewCoordinatesReal.Height) / 6;
            // The list is reset to three points, then D is set before A and B, which overwrite
            // the first and last indexes.
            _points = new List<Point> {new Point(double.NaN,double.NaN),new Point(double.NaN,double.NaN),new Point(double.NaN,double.NaN)};
            PointDIndex = 1;
            PointD = new Point(xc, yc);
            PointA = new Point(xc, yc - hw);
            PointB = new Point(xc, yc + hw);
        }
        
        /// <summary>
        /// A named vertex path offered as a profile candidate; both properties raise change notices
        /// through setValue.
        /// </summary>
        public class NamedLine : NotifyPropertyChanged
        {
            private string _name;

            public string Name
            {
                get => _name;
                set => setValue(ref _name, value, nameof(Name));
            }

            private List<Point> _points;

            public List<Point> Points
            {
                get => _points;
                set => setValue(ref _points, value, nameof(Points));
            }

            public NamedLine(string label, List<Point> points)
            {
                Name = label;
                Points = points;
            }
        }
    }
}
