/*
 * Models a dam as a polygon overlay whose shape comes from a sweep line: a centreline carrying
 * cross-section profiles, where each profile's Tag holds the DamCrossSectionByNumbers used to
 * regenerate it. The default constructor seeds and selects one profile and wires change handlers
 * that rebuild the selected profile when its numbers or the borrow-pit flag change, and that
 * forward Balance changes as overlay changes. The sweep line is stored as JSON through
 * SweepLineSerialised, with the profile tags kept in a parallel list. The source-layer constructor
 * waits until both ElevationLayers and Editor are set, then on the UI thread turns the first
 * usable linework into the centreline, fills missing heights from the surface under it and runs
 * the create-dam command.
 */
using ControlLayerManagement.Models;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using MapLib;
using MapLib.Design_Tools;
using Newtonsoft.Json;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Wpf;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Xml.Serialization;
using Xceed.Wpf.Toolkit;

namespace ControlOverlays.Models
{
    [DataContract]
    public class DamOverlay : PolygonOverlay
    {
        public const string MAPPER_ID_PREFIX = "DamOverlay";

        bool _showCutFillSurface = false;
        bool _hasBeenApplied;
        LayerVariablesCollection _elevationLayers;
        ElevationLayerVariables _selectedSurface;
        /// <summary>
        /// Both sweep lines are built with a null argument and Clipper's open-round end type, so
        /// offsets of the open centreline get rounded caps at its two ends.
        /// </summary>
        SweepLine _sweepLine = new(null) { EndType = ClipperLib.EndType.etOpenRound };
        SweepLine _oldSweepLine = new(null) { EndType = ClipperLib.EndType.etOpenRound };
        SweepProfile? _selectedSweepProfile;
        bool _autoUpdateChanges;
        PlotModel? _waterFillModel;
        bool _isUpdatingWater;
        bool _isBorrowPit;
        public double _DamBottomHeading = 0.0;
        public bool RequiresUpdate { get; set; } = true;
        /// <summary>
        /// Balancing starts at None with the depth offset shown and the vertical shift hidden;
        /// IsBorrowPitDam later flips which of these options are offered.
        /// </summary>
        private DirtBalancingOptions _balance = new DirtBalancingOptions(DirtBalancing.None)
        {
            ShowDepthOffset = true,
            ShowVerticalShift = false
        };

        public double _freeBoard = 0.5;
        public double _DamBottomSlope = 0.5;
        public double _DamBottomCrossSlope = 0.5;

        bool _isApplyingUpdates;
        public DamOverlay()
        {
            {
                _displayName = "Dams";

                OverlayEditor.InitializeProperties(this, new[]
                {
                    nameof(LineColor),
                    nameof(LineThickness),
                    nameof(FillColor),
                    nameof(FillMode),
                    nameof(ShowDistances),
                    nameof(ShowAngles),
                    nameof(ShowArea),
                    nameof(DistancesInsidePolygon),
                    nameof(TextSize)
                });

                // Captured by the handler closures below; it is true while the selected profile is
                // being regenerated, so change notifications raised during that work do not start
                // another regeneration.
                bool isRefreshingSelectedSweepProfile = false; // prevent stack overflow

                PropertyChanged += (s, e) =>
                {

                    switch (e.PropertyName)
                    {
                        case nameof(IsBorrowPitDam):
                            {
                                // Regenerates the selected profile from its current numbers so it
                                // matches the new borrow-pit mode.
                                SelectedDamByNumbers.updateBasicProfile(_selectedSweepProfile, IsBorrowPitDam);
                                break;
                            }
                        case nameof(SelectedDamByNumbers):
                            {
                                // A handler is attached to whichever numbers object is current
                                // when SelectedDamByNumbers is raised, so later edits to that
                                // object rebuild the selected profile.
                                this.SelectedDamByNumbers.PropertyChangedRecursive += (s2, propertyNames) =>
                                {
                                    // Regeneration is skipped when the profile was edited by hand,
                                    // when a regeneration is already running, or when only a
                                    // property whose name ends in "Guides" changed.
                                    if (
                                        !this.SelectedDamByNumbers.ManuallyUpdatedProfile &&
                                        !isRefreshingSelectedSweepProfile &&
                                        !propertyNames.EndsWith("Guides") // optimize not updating on guides
                                        )
                                    {
                                        isRefreshingSelectedSweepProfile = true;

                                        var index = SweepLine.Profiles.IndexOf(SelectedSweepProfile);

                                        SelectedDamByNumbers.updateBasicProfile(_selectedSweepProfile, IsBorrowPitDam);

                                        // Listeners of SelectedSweepProfile are told the profile
                                        // has been rebuilt even though the selected object itself
                                        // did not change.
                                        OnPropertyChanged(nameof(SelectedSweepProfile));
                                    isRefreshingSelectedSweepProfile = false;
                                    }
                            };
                            break;
                        }
                        // Geometry or vertex edits change the perimeter, so SelectedLineLength is
                        // re-announced for any bound display.
                        case nameof(Geometry):
                        case "Vertex":
                            OnPropertyChanged(nameof(SelectedLineLength));
                            break;
                    }
                };

                Balance.PropertyChanged += (s, e) =>
                {
                    // nameof(Balance.CompactionRatio) is just "CompactionRatio", so the overlay
                    // raises a property of that name; every other Balance change is reported as a
                    // change of Balance as a whole.
                    if (e.PropertyName == nameof(Balance.CompactionRatio))
                    {
                        OnPropertyChanged(nameof(Balance.CompactionRatio));
                    }
                    else
                    {
                        OnPropertyChanged(nameof(Balance));
                    }
                };
            }

            // In a freshly built instance _hasBeenApplied still holds its default of false, so a
            // new overlay starts with one profile built from default numbers.
            if (!HasBeenApplied)
            {
                SweepLine.Profiles.Add(new DamCrossSectionByNumbers().updateBasicProfile(new SweepProfile(), IsBorrowPitDam));
            }

            // The list holds at least one profile at this point, so First does not throw.
            SelectedSweepProfile = SweepLine.Profiles.First();
        }

        /// <summary>
        /// Returns the new profile after appending it to the end of Profiles; with no selection it
        /// is built from default numbers, otherwise it copies the selected profile.
        /// </summary>
        internal SweepProfile AddSweepProfile()
        {
            SweepProfile newProfile;
            if (SelectedSweepProfile == null)
            {
                newProfile = new DamCrossSectionByNumbers().updateBasicProfile(new SweepProfile(), IsBorrowPitDam);
            }
            else
            {
                newProfile = SelectedSweepProfile.Clone();
                // The copy gets its own clone of the numbers, so later edits to one profile's
                // numbers leave the other profile alone.
                newProfile.Tag = SelectedDamByNumbers.Clone();
                // Its position along the line comes from SweepLine.GetMidDistanceTryAfter for the
                // selected profile.
                newProfile.Distance = SweepLine.GetMidDistanceTryAfter(SelectedSweepProfile);
            }

            SweepLine.Profiles.Add(newProfile);
            return newProfile;
        }

        public bool ShowCutFillSurface
        {
            get => _showCutFillSurface;
            set => setValue(ref _showCutFillSurface, value);
        }

        [XmlIgnore]
        public LayerVariablesCollection OverlayLayers { get; set; }

        /// <summary>
        /// Shows if this <see cref="DamOverlay"/> has already
        /// been applied at least once (DamCrossSection has been
        /// calculated and added to this <see cref="DamOverlay"/>)
        /// </summary>
        public bool HasBeenApplied
        {
            get => _hasBeenApplied;
            set => setValue(ref _hasBeenApplied, value);
        }

        /// <summary>
        /// Use either the backing field <see cref="_elevationLayers"/> or
        /// <see cref="Dam_MainWindow.ElevationLayers"/> as the 2 are
        /// equal (via reference). The <see cref="ElevationLayerVariables"/>
        /// selected here must also exist within the backing of
        /// <see cref="Dam_MainWindow.ElevationLayers"/>.
        /// </summary>
        [XmlIgnore]
        public LayerVariablesCollection ElevationLayers
        {
            get => _elevationLayers;
            set => setValue(ref _elevationLayers, value, dependents: new[] { nameof(SelectedSurface) });
        }

        [XmlIgnore]
        public ElevationLayerVariables SelectedSurface
        {
            // Lazily picks a surface under the dam and stores it through the setter; if none
            // qualifies the getter returns null and searches again on the next read.
            get => _selectedSurface ?? (SelectedSurface = FindSurfaceUnderDamLines());
            set => setValue(ref _selectedSurface, value, dependents: new[] {nameof(SelectedSurfaceRasterStore) });
        }

        public RasterStoreFast? SelectedSurfaceRasterStore
        {
            // Converts the selected surface's grid layer on every read; null when no surface or
            // grid layer is available.
            get => SelectedSurface?.GridLayer?.ToRasterStore() ?? null;
        }

        [XmlIgnore] public override string SurfaceTypeLetter => "Dam";

        [XmlIgnore]
        [IgnoreDataMember]
        public SweepLine SweepLine
        {
            get => _sweepLine;
            // Replacing the line changes which profile and numbers can be selected, so both
            // dependents are re-announced.
            set => setValue(ref _sweepLine, value, dependents: new[] { nameof(SelectedSweepProfile), nameof(SelectedDamByNumbers) });
        }

        /// <summary>
        /// The last state of <see cref="SweepLine"/> after being edited using the UI.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public SweepLine OldSweepLine
        {
            get => _oldSweepLine;
            set => setValue(ref _oldSweepLine, value);
        }

        /// <summary>
        /// Carries the sweep line and, separately, the numbers objects held in each profile's Tag,
        /// listed in the same order as SweepLine.Profiles.
        /// </summary>
        private class SweepDamSerialisation
        {
            /// <summary>
            /// Order writes the sweep line before the list of numbers in the JSON.
            /// </summary>
            [JsonProperty(Order = 1)]
            public SweepLine SweepLine { get; set; }

            [JsonProperty(Order = 2)]
            public List<DamCrossSectionByNumbers> Profiles { get; set; }

            /// <summary>
            /// Parameterless constructor used when the JSON is read back.
            /// </summary>
            public SweepDamSerialisation()
            {

            }

            public SweepDamSerialisation(SweepLine sweepLine) : this()
            {
                SweepLine = sweepLine;
                // A profile whose Tag is not a DamCrossSectionByNumbers is stored as a null entry,
                // which keeps the positions aligned.
                Profiles = SweepLine.Profiles.Select(p => p.Tag as DamCrossSectionByNumbers).ToList();
            }

            /// <summary>
            /// Puts each stored numbers object back onto the profile at the same index, so the list
            /// must not be longer than SweepLine.Profiles.
            /// </summary>
            public SweepLine GetSweepLine()
            {
                for (int i = 0; i < Profiles.Count; i++)
                {
                    var profile = Profiles[i];
                    SweepLine.Profiles[i].Tag = profile;
                }

                return SweepLine;
            }
        }

        /// <summary>
        /// The <see cref="_sweepLine"/> represented as a serialised string
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string SweepLineSerialised
        {
            // Every read builds a new JSON string from the current sweep line and its tags.
            get => JsonConvert.SerializeObject(new SweepDamSerialisation(SweepLine));
            // Writing replaces the whole sweep line with the deserialised one, with tags restored
            // through GetSweepLine.
            set => SweepLine = JsonConvert.DeserializeObject<SweepDamSerialisation>(value).GetSweepLine();
        }

        public double SelectedLineLength
        {
            get
            {
                // Takes polygon 0's points and appends the first one again, so the polyline is
                // closed and its length is the perimeter: a 10 by 10 square gives 30 for the open
                // path and 40 once closed.
                var points = this.GetPolygonPoints(0);
                points.AddAll(points.Take(1));

                return points.LengthOfPolyline();
            }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public SweepProfile? SelectedSweepProfile
        {
            get => _selectedSweepProfile;
            set
            {
                // A null value selects the first profile, or nothing if the line has no profiles.
                if (value == null)
                {
                    setValue(ref _selectedSweepProfile, SweepLine.Profiles.FirstOrDefault(), dependents: new[] { nameof(SelectedDamByNumbers) });
                    return;
                }

                // Only a profile that is already in SweepLine.Profiles can be selected; any other
                // profile throws.
                if (SweepLine.Profiles.Contains(value))
                {
                    setValue(ref _selectedSweepProfile, value, dependents: new[] { nameof(SelectedDamByNumbers) });
                }
                else
                {
                    throw new InvalidOperationException("Unknown profile. Has it been added to the line? ");
                }
            }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public DamCrossSectionByNumbers SelectedDamByNumbers
        {
            // Returns the selected profile's numbers; if there are none it assigns a new object,
            // but with no selected profile the setter keeps nothing, so each read then returns a
            // fresh object.
            get => _selectedSweepProfile?.Tag as DamCrossSectionByNumbers ?? (SelectedDamByNumbers = new DamCrossSectionByNumbers());
            set
            {
                // Compares by reference, so assigning the same object again raises no
                // notification.
                if (_selectedSweepProfile != null && _selectedSweepProfile.Tag != value)
                {
                    _selectedSweepProfile.Tag = value;

                    OnPropertyChanged(nameof(SelectedDamByNumbers));
                }
            }
        }

        /// <summary>
        /// Located on the <see cref="Models.DamOverlay"/> so that if <see cref="Editor"/> is not
        /// a <see cref="DamOverlayEditor"/> anymore (i.e closed) it remembers this option.
        /// </summary>
        public bool AutoUpdateChanges
        {
            get => _autoUpdateChanges;
            set => setValue(ref _autoUpdateChanges, value);
        }

        /// <summary>
        /// True when user has typed all values, and clicked Apply - UI is disabled during this time
        /// </summary>
        [XmlIgnore]
        public bool IsApplyingUpdates
        {
            get => _isApplyingUpdates;
            internal set => setValue(ref _isApplyingUpdates, value);
        }

        public DirtBalancingOptions Balance
        {
            get => _balance;
            set => setValue(ref _balance, value);
        }


        /// <summary>
        /// Stores the 2D plot that could be shows the water surface as well as the locations
        /// to drill samples.
        /// </summary>
        [XmlIgnore]
        public PlotModel? WaterFillModel
        {
            get => _waterFillModel;
            set => setValue(ref _waterFillModel, value, dependents: new[] { nameof(ShowWaterReason) });
        }

        /// <summary>
        /// True while <see cref="WaterFillModel"/> is being regenerated.
        /// </summary>
        [XmlIgnore]
        public bool IsUpdatingWater
        {
            get => _isUpdatingWater;
            set => setValue(ref _isUpdatingWater, value, dependents: new[] { nameof(ShowWaterReason) });
        }

        /// <summary>
        /// True only when no water model exists and none is being built.
        /// </summary>
        public bool ShowWaterReason => !IsUpdatingWater && WaterFillModel == null;

        public double FreeBoard
        {
            get => _freeBoard;
            set => setValue(ref _freeBoard, value);
        }

        public bool IsBorrowPitDam
        {
            get => _isBorrowPit;
            set
            {
                // Balancing options change only when setValue reports a change: a borrow-pit dam
                // offers None balancing and hides the depth offset, and an ordinary dam does the
                // reverse.
                if (setValue(ref _isBorrowPit, value))
                {
                    Balance.ShowNoneBalancing = value;
                    Balance.ShowDepthOffset = !value;
                }
            }
        }

        public double DamBottomHeight
        {
            get => this.Balance.DepthOffset; 
            set 
            { 
                // Clamps the value into the range -30 to 0 before storing it in Balance: 5 becomes
                // 0, -45 becomes -30 and -12 is kept, so the bottom never rises above the
                // reference level.
                if (value >= 0) {
                    value = 0; 
                }
                else if (value <= -30) {
                    value = -30; 
                }
                // No setValue is used here; any notification comes from Balance, which the
                // constructor's handler forwards as a Balance change.
                this.Balance.DepthOffset = value;
            }
        }

        public double DamBottomHeading
        {
            get => _DamBottomHeading;
            set => setValue(ref _DamBottomHeading, value);
        }

        public double DamBottomSlope
        {
            get => _DamBottomSlope;
            set => setValue(ref _DamBottomSlope, value);
        }

        public double DamBottomCrossSlope
        {
            get => _DamBottomCrossSlope;
            set => setValue(ref _DamBottomCrossSlope, value);
        }

        private string _analysisInfo = "No design yet";
        [XmlIgnore]
        public string AnalysisInfo
        {
            get => _analysisInfo;
            set => setValue(ref _analysisInfo, value);
        }

        private string _earthWorks;
        /// <summary>
        /// A summary of earthworks volumes applied to this dam.
        /// </summary>
        [XmlIgnore]
        public string EarthWorks
        {
            get => _earthWorks;
            set => setValue(ref _earthWorks, value);
        }

        private string _centerLineStats;
        /// <summary>
        /// A summary of earthworks volumes applied to this dam.
        /// Content should perhaps start with "Transits: "
        /// </summary>
        public string CenterlineStats
        {
            get => _centerLineStats;
            set => setValue(ref _centerLineStats, value);
        }


        /// <summary>
        /// Will search through <see cref="ElevationLayers"/> and find a suitable layer to use
        /// based on <see cref="Vertices"/>
        /// </summary>
        /// <returns></returns>
        public ElevationLayerVariables? FindSurfaceUnderDamLines()
        {
            // Vertices are the outer loop, so the first vertex that any qualifying layer covers
            // decides the result; at that vertex, the layer that comes first in ElevationLayers
            // wins.
            if (Vertices != null && ElevationLayers != null)
            {
                foreach (var p in Vertices)
                {
                    foreach (ElevationLayerVariables elevationLayerVariables in ElevationLayers)
                    {
                        // A layer qualifies when it is active, is not a raster-to-base layer, is
                        // an active real surface, is not temporary and has an elevation at the
                        // vertex.
                        if (
                            elevationLayerVariables.IsActive &&
                            elevationLayerVariables.SurfaceType != SurfaceType.RasterToBase &&
                            elevationLayerVariables.IsActiveRealSurface &&
                            !elevationLayerVariables.IsTemporaryLayer &&
                            elevationLayerVariables.GetElevation(p).HasValue
                            )
                        {
                            return elevationLayerVariables;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Create a dam overlay based on a <see cref="MapLib.IExportAsLinework"/> layer.
        /// </summary>
        public DamOverlay(BusyStatus? mainWindowBusyStatus = null, IExportAsLinework? sourceLayer = null,
            bool simplifySourceLayer = true) : this()
        {
            // Waits until both ElevationLayers and Editor are set; the handler detaches itself
            // before doing any work, so the conversion runs at most once.
            PropertyChangedEventHandler? onReady = null;
            onReady = (s, e) =>
            {
                if (ElevationLayers != null && Editor != null)
                {
                    PropertyChanged -= onReady;

                    // The create-dam command later needs the editor's MapControl, so any other
                    // editor type throws here.
                    if (!(Editor is DamOverlayEditor))
                        throw new InvalidOperationException($"Editor is the wrong type ({Editor.GetType()})");

                    // Runs on the UI thread because it shows message boxes and executes the
                    // command; the busy status is disposed on every path out of the using block,
                    // including the early return.
                    DispatcherHelper.RunOnUI(() =>
                    {

                        using (mainWindowBusyStatus?.Start("Calculating"))
                        {
                            if (sourceLayer != null)
                            {
                                UtmZone = sourceLayer.UtmZone;
                                UtmNs = sourceLayer.UtmNs;

                                // Only paths with at least 3 points are kept.
                                var exports = sourceLayer
                                    .ExportAsLinework()
                                    .Where(l => l.Path.CountIsGreaterOrEqualTo(3))
                                    .ToList();

                                // When several lines remain, the user is warned and only the first
                                // one is used.
                                if (exports.CountIsGreaterOrEqualTo(2))
                                {
                                    MessageBoxHelper.ShowResult($"The selected layer had multiple source lines - we will only use the first. If it's the wrong line you'll need to edit the layer so there's only one line.",
                                        "Warning", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                                }

                                var export = exports.FirstOrDefault();

                                // With no usable path the method returns before the dam is
                                // created.
                                if (export == null || export.Path.Count < 2)
                                {
                                    MessageBoxHelper.ShowResult(
                                        $"The selected layer doesn't have any linework that can be converted into a dam. To be converted it needs to have at least 3 points",
                                        "Warning", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                                    return;
                                }

                                List<Point3D> points =
                                    export.Path.Select(p => p.ToPoint3D()).ToList();

                                // The vertices are set from the unsimplified points first, so that
                                // if no surface has been selected yet, the surface lookup has
                                // vertices to test against.
                                SweepLine.Points = points;
                                // use the 3D points to make the adjusted 2D points
                                this.Vertices = SweepLine.Points.ToPointsList();

                                if (simplifySourceLayer)
                                {
                                    // Douglas-Peucker reduction with a tolerance of 2 thins the
                                    // points; the simplified set replaces the vertices further
                                    // down.
                                    points = LineSimplifier.DouglasPeuckerReduction3D(points, 2);
                                }

                                // Heights are taken from the selected surface when any point has
                                // no Z, or when every point has a Z of 0.
                                if (export.Path.Any(p => !p.HasZ) || export.Path.All(p => p.HasZ && p.Z == 0))
                                {
                                    var raster = this.SelectedSurfaceRasterStore;

                                    for (int i = 0; i < points.Count; i++)
                                    {
                                        var pt2d = points[i].ToPoint();
                                        var optionalZ = raster?.GetElevation(pt2d);
                                        // When the raster has no height at the point, the point is
                                        // converted to grid pixels and the nearest node in the
                                        // raster's EdgesKdTree supplies the height.
                                        if (raster != null && !optionalZ.HasValue)
                                        {
                                            // try a nearest neighbour search to fix pt2d
                                            Point<int> pt2dpixels = raster.UTM2GridPoint(pt2d);
                                            var nearestPoint =
                                                raster.EdgesKdTree.NearestNode(pt2dpixels.X, pt2dpixels.Y);
                                            optionalZ = nearestPoint.Value;
                                        }

                                        // Every point is rebuilt from its 2D position, and a Z of
                                        // 0 is used when there is no raster.
                                        points[i] = new Point3D(pt2d.X, pt2d.Y, optionalZ ?? 0);
                                    }
                                }

                                // Replaces the earlier vertices with the simplified points that
                                // now carry heights.
                                SweepLine.Points = points;
                                // use the 3D points to make the adjusted 2D points
                                this.Vertices = SweepLine.Points.ToPointsList();

                                // The cast is safe here because the editor type was checked above.
                                Commands.CreateDam.Execute(this, (this.Editor as DamOverlayEditor).MapControl);
                            }
                        }
                    });
                }
            };

            PropertyChanged += onReady;
            onReady(null, null);

        }

        public List<(bool isBorrowPit, List<Point> linePath)> GetGuideLinePaths()
        {
            // Each guideline path is paired with a flag telling whether it belongs to a borrow
            // pit.
            return SweepLine.GetGuidelines();
        }

        public DamOverlay(List<Point> vertices) : this()
        {
            Vertices = vertices;
        }

        /// <summary>
        /// Flattens several polygons into one vertex list and records where each one starts: lists
        /// of 4 and 3 points give 7 vertices and PolygonIndices of 0 and 4.
        /// </summary>
        public DamOverlay(List<List<Point>> verticesList) : this()
        {
            var vertices = new List<Point>();
            var polygonIndices = new List<int>();

            var vertexCount = 0;
            for (int i = 0; i < verticesList.Count; i++)
            {
                vertices.AddRange(verticesList[i]);
                polygonIndices.Add(vertexCount);

                vertexCount += verticesList[i].Count;
            }

            Vertices = vertices;
            PolygonIndices = polygonIndices;
        }
    }
}
