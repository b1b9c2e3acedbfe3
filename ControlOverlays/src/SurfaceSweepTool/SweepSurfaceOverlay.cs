/*
 * Holds a set of editable 3D sweep lines laid over an elevation surface and presents them to the
 * polyline-editing base class as one flat vertex list. Global vertex numbers are turned into a
 * line plus a per-line index by walking SweepLines in order, so the order of the collection
 * defines every global index. New and moved points take their elevation from the selected surface
 * or its raster, falling back to the nearest KD-tree node or to zero. Each line added to the
 * collection is wired to read this overlay's current SelectedSurfaceRaster, and that cached raster
 * is cleared whenever the selected surface changes. Edit tracking compares XML snapshots against
 * baselines captured by SetupWhenEditWindowLoaded.
 */
namespace ControlOverlays.SurfaceSweepTool
{
	using CommonLib;
	using CommonLib.HelperCode;
	using CommonWindows.HelperCode;
	using ControlLayerManagement;
	using ControlLayerManagement.Models;
	using DotSpatial.Data;
	using ControlOverlays.Models;
	using MapLib;
	using MapLib.Design_Tools;
	using Microsoft.ApplicationInsights.DataContracts;
	using Newtonsoft.Json;
	using ScriptableActions;
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Linq;
	using System.Windows;
	using Shapes2DHelper;
	using System.Windows.Media.Media3D;
	using System.Xml.Serialization;

	public class SweepSurfaceOverlay : PolylineOverlay, IExportAsLinework, IExportToShapefile
	{
		public const string MAPPER_ID_PREFIX = "ExtrudeSweepOverlay";

		/*********************************************************************/
		[XmlIgnore]
		public System.Collections.ObjectModel.ObservableCollection<SweepLineExtended> SweepLines { get; } = new System.Collections.ObjectModel.ObservableCollection<SweepLineExtended>();

		private bool _showCutFillSurface;

		[XmlIgnore]
		public bool ShowCutFillSurface
		{
			get { return _showCutFillSurface; }
			set { setValue(ref _showCutFillSurface, value); }
		}

		private ElevationLayerVariables _selectedSurface;

		[XmlIgnore]
		public override string SurfaceTypeLetter => "Drains/Banks";

		[XmlIgnore]
		public ElevationLayerVariables SelectedSurface
		{
			get
			{
				if (_selectedSurface == null)
				{
					// Lazy selection in three passes: the first active real surface whose display
					// name does not contain the sweep tool name, then any active real surface,
					// then any real surface. The result is cached, so later changes to
					// ElevationLayers do not reselect until the field is reset to null.
					if (ElevationLayers?.Any() == true)
					{
						_selectedSurface = ElevationLayers.
							Where(l => l is ElevationLayerVariables && l.IsActiveRealSurface && !l.DisplayName.Contains(Naming.SweepTool)).
							Cast<ElevationLayerVariables>().FirstOrDefault();
						if (_selectedSurface == null)
						{
							_selectedSurface = ElevationLayers.
							Where(l => l is ElevationLayerVariables && l.IsActiveRealSurface).
							Cast<ElevationLayerVariables>().FirstOrDefault();
						}
						if (_selectedSurface == null)
						{
							_selectedSurface = ElevationLayers.
							Where(l => l is ElevationLayerVariables && l.IsRealSurface).
							Cast<ElevationLayerVariables>().FirstOrDefault();
						}
					}
				}
				return _selectedSurface;
			}
			set
			{
				if (_selectedSurface != value)
				{
					_selectedSurface = value;
					// Dropping the cached raster makes SelectedSurfaceRaster rebuild from the new
					// surface on its next read. Notifications are raised only for a non-null
					// value; assigning null resets silently, and the next get runs the fallback
					// search again.
					_selectedSurfaceRasterStore = null;
					if (value != null)
					{
						OnPropertyChanged(nameof(SelectedSurface));
						OnPropertyChanged(nameof(SelectedSurfaceRaster));
					}
				}
			}
		}

		private RasterStoreFast _selectedSurfaceRasterStore;

		[XmlIgnore]
		public RasterStoreFast SelectedSurfaceRaster
		{
			get
			{
				// The ??= caches the converted grid. If there is no surface or no grid layer, the
				// result stays null and the conversion is retried on every read.
				return _selectedSurfaceRasterStore ??= SelectedSurface?.GridLayer?.ToRasterStore("Serialized Grid");
			}
			internal set { setValue(ref _selectedSurfaceRasterStore, value); }
		}

		/// <summary>
		/// SweepLines is excluded from XML, so this string carries the lines through XML
		/// serialisation as JSON. TypeNameHandling.Auto keeps derived line and profile types across
		/// the round trip.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string LinesSerialised
		{
			get
			{
				return JsonConvert.SerializeObject(SweepLines, new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.Auto });
			}
			set
			{
				// The setter replaces the whole collection. The constructor's CollectionChanged
				// handlers wire raster accessors and change subscriptions for the added items.
				SweepLines.Clear();
				SweepLines.AddAll(JsonConvert.DeserializeObject<IEnumerable<SweepLineExtended>>(value, new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.Auto }));
			}
		}

		private SweepLineExtended _selectedSweepLine;

		[XmlIgnore]
		public SweepLineExtended SelectedSweepLine
		{
			get
			{
				// The getter repairs itself: if the stored line has left the collection, it
				// assigns the first line (or null when empty) through the setter, which raises a
				// change notification from a getter.
				if (_selectedSweepLine != null && SweepLines.Contains(_selectedSweepLine))
				{
					return _selectedSweepLine;
				}
				else
				{
					return SelectedSweepLine = SweepLines.FirstOrDefault();
				}
			}
			set
			{
				setValue(ref _selectedSweepLine, value);
			}
		}

		/// <summary>
		/// Default balancing: none, with vertical shift hidden and only cuts shown.
		/// </summary>
		private DirtBalancingOptions _balance = new DirtBalancingOptions(DirtBalancing.None, true, true) { ShowVerticalShift = false, ShowCutsOnly = true };

		public DirtBalancingOptions Balance
		{
			get { return _balance; }
			set { setValue(ref _balance, value); }
		}

		public bool CutOnly => Balance.IsCutsOnly;

		public bool UseCutFillRatio
		{
			get => Balance.IsCompactionRatioSelected;
			set => Balance.IsCompactionRatioSelected = value;
		}

		public double CutFillRatio
		{
			get => Balance.CompactionRatio;
			set => Balance.CompactionRatio = value;
		}

		public bool UseImportExport
		{
			get => Balance.IsImportingOrExporting;
			set => Balance.IsImportingOrExporting = value;
		}

		public double ImportExport
		{
			get => Balance.ImportExportCubicMetersEffective ?? default;
			// Stores null unless UseImportExport is already true, so set that flag first; the
			// getter reports 0 while the value is null.
			set => Balance.ImportExportCubicMetersEffective = UseImportExport ? value : null;
		}

		private bool _autoUpdateChanges;

		[XmlIgnore]
		public bool AutoUpdateChanges
		{
			get { return _autoUpdateChanges; }
			set { setValue(ref _autoUpdateChanges, value); }
		}

		private bool _isApplyingUpdates;

		[XmlIgnore]
		public bool IsApplyingUpdates
		{
			get { return _isApplyingUpdates; }
			internal set { setValue(ref _isApplyingUpdates, value); }
		}

		/// <summary>
		/// Under unit testing this is always true; otherwise the editor must be a
		/// SweepSurfaceEditor whose EditMode is not None.
		/// </summary>
		private bool _isEditing => !IsUnitTesting ? Editor is SweepSurfaceEditor sweepEditor && sweepEditor.EditMode != OverlayEditMode.None : true;
		[property: JsonIgnore, XmlIgnore]
		private bool _noLayers
		{
			get
			{
				// False when there are no layers or the editor is not a SweepSurfaceEditor. True
				// when no elevation layer matches the editor's active design surface name or id.
				if (ElevationLayers == null) return false;
				var sweepEditor = Editor as SweepSurfaceEditor;
				return sweepEditor != null && !ElevationLayers.Any(l => l.NameOrId == sweepEditor.activeDesignSurfaceNameOrId);
			}
		}
		
		/// <summary>
		/// Each read builds a fresh snapshot by serialising the whole overlay to XML. Snapshot
		/// equality compares only that XML.
		/// </summary>
		[JsonIgnore, XmlIgnore]
		public bool RequiresUpdate => _isEditing && CanApply && (
		                              previewedState != GetGeometryStateTyped() //status doesn't change when outside of editing mode
		                              || _noLayers); //might have saved with auto-update disabled, then not viewed, now wants results

		///<summary> Can't use OnPropertyChanged(nameof(RequiresUpdate)) as RequiresUpdate doesn't actually change unless someone clicks the update button... hence need to refresh manually </summary>
		public void RefreshRequiresUpdate()
		{
			OnPropertyChanged(nameof(RequiresUpdate));
		}

		/// <summary>
		/// Compares against the baseline from SetupWhenEditWindowLoaded. If that baseline was never
		/// captured, originalState is null and any snapshot counts as different.
		/// </summary>
		[JsonIgnore, XmlIgnore]
		internal bool RequiresPersistence => _isEditing && CanApply && originalState != GetGeometryStateTyped(); //status doesn't change when outside of editing mode

		[JsonIgnore, XmlIgnore]
		public LayerVariablesCollection OverlayLayers { get; set; }

		/// <summary>
		/// Re-announced on collection changes and whenever a line's Points change, through the
		/// handlers set up in the constructor.
		/// </summary>
		[XmlIgnore]
		public bool CanApply => SweepLines.Any(L => L.Points.CountIsGreaterOrEqualTo(2));

		[Obsolete("Just here to facilitate an interface, just query the Lines object directly")]
		[XmlIgnore]
		public override List<int> PolylineIndices
		{
			get
			{
				// Start offset of each line in the flattened vertex list. For example, lines with
				// 3, 0 and 4 points give [0, 3, 3].
				var toReturn = new List<int>();
				var index = 0;
				foreach (var line in SweepLines)
				{
					toReturn.Add(index);
					index += line.Points.Count();
				}
				return toReturn;
			}
			set
			{
				throw new NotImplementedException();
			}
		}

		[Obsolete("Just here to facilitate an interface, just query the Lines object directly")]
		[XmlIgnore]
		public override List<Point> Vertices
		{
			get => SweepLines.SelectMany(l => l.Points).ToPointsList();
			set
			{
				throw new NotImplementedException();
			}
		}
		[Obsolete("Just here to facilitate an interface, just query the Lines object directly")]
		[XmlIgnore]
		public override List<double?> Values
		{
			get => SweepLines.SelectMany(l => l.Points.Select((p) => (double?)p.Z)).ToList();
			set
			{
				throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Reverse of getProfilePointIndex: adds the point counts of the lines before inputLine.
		/// With lines of 3 and 4 points, index 1 on the second line gives 4. Returns -1 when the
		/// line is not in the collection.
		/// </summary>
		public int GetTotalPointIndex(int profilePointIndex, SweepLine inputLine)
		{
			int total = 0;
			foreach (var line in SweepLines)
			{
				if (line == inputLine)
				{
					return profilePointIndex + total;
				}
				total += line.Points.Count();
			}
			return -1;
		}

		/// <summary>
		/// Blanking every name first stops GetNewLineName from skipping numbers still held by old
		/// names, so lines are renumbered [1], [2], … in collection order.
		/// </summary>
		public void updateLineNames()
		{
			foreach (SweepLineExtended line in SweepLines)
			{
				line.Name = string.Empty;
			}
			foreach (SweepLineExtended line in SweepLines)
			{
				line.Name = GetNewLineName();
			}
			OnPropertyChanged(nameof(SweepLines));
		}
		/// <summary>
		/// The new line clones the last one, so it inherits that line's profiles and settings; only
		/// the name and points are reset. A default profile is added only if none was inherited.
		/// </summary>
		public SweepLineExtended AddLine(string name)
		{
			if (string.IsNullOrEmpty(name)) throw new ArgumentException("Name cannot be empty.", nameof(name));
			SweepLineExtended nL = new SweepLineExtended();
			if (SweepLines.Any())
			{
				nL = (SweepLineExtended)SweepLines.Last().Clone();
			}
			if (!nL.Profiles.Any())
			{
				AddDefaultProfile(nL);
			}
			nL.Name = name;
			nL.LongitudinalDesign.Name = name;
			nL.Points = new List<Point3D>();
			// Inserts before the first line whose name compares greater than or equal to the new
			// name (culture-sensitive CompareTo), otherwise appends. This keeps the collection
			// sorted only if it was already sorted.
			for(int i = 0; i < SweepLines.Count; i++)
			{
				if (SweepLines[i].Name.CompareTo(name) >= 0)
				{
					SweepLines.Insert(i, nL);
					break;
				}
			}
			if (!SweepLines.Contains(nL))
			{
				SweepLines.Add(nL);
			}
			OnPropertyChanged(nameof(SweepLines));
			return nL;
		}

		public static void AddDefaultProfile(SweepLineExtended line)
		{
			line.Profiles.AddR(new SweepProfileWithDrainByNumbers()).updateBasicProfile();
		}


		/// <summary>
		/// Keeps at least one line: removing the only line adds a fresh one. If the removed line
		/// was selected, the collection handler reselects the first line.
		/// </summary>
		public bool RemoveLine(int index)
		{
			if (index < 0 || index >= SweepLines.Count)
			{
				return false;
			}
			SweepLines.RemoveAt(index);
			if (!SweepLines.Any())
			{
				AddLine(GetNewLineName());
			}
			OnPropertyChanged(nameof(SweepLines));
			return true;
		}
		/// <summary>
		/// Picks the smallest unused suffix from 1. With "X [1]" and "X [3]" present, the result is
		/// "X [2]".
		/// </summary>
		public string GetNewLineName()
		{
			int suffix = 1;
			string name;
			do
			{
				name = $"{DisplayName} [{suffix++}]";
			} while (SweepLines.Any(d => d.Name == name));
			return name;
		}

		/// <summary>
		/// Looks only at active original surfaces and keeps the first one with the fewest null
		/// samples. With no candidates it returns null and leaves minNullLocations at int.MaxValue.
		/// </summary>
		public ElevationLayerVariables FindBestSurface(IEnumerable<Point> points, out int minNullLocations)
		{
			minNullLocations = int.MaxValue;
			ElevationLayerVariables leastNull = null;
			foreach (ElevationLayerVariables layer in ElevationLayers)
			{
				if (layer.IsActive && layer.SurfaceType == SurfaceType.OriginalSurface)
				{
					var nulls = layer.CountNullLocations(points);
					if (nulls < minNullLocations)
					{
						minNullLocations = nulls;
						leastNull = layer;
					}
				}
			}
			return leastNull;
		}
		public override int VertexCount => SweepLines.Sum((l) => l.Points.Count());

		[XmlIgnore, JsonIgnore]
		public RasterStoreFast DesignRaster { get; internal set; }

		[XmlIgnore, JsonIgnore]
		public bool IsUnitTesting { get; internal set; }

		public override bool MoveVertex(int vertex, int feature, Point locationUtm)
		{
			// A vertex beyond every line maps to -1, so MovePoint returns false without using the
			// null line.
			int profilePointIndex = getProfilePointIndex(vertex, out var line);
			return MovePoint(profilePointIndex, locationUtm, line);
		}

		public override bool AddVertex(Point locationUtm, int segment)
		{
			// segment is treated as a line index here; int.MaxValue makes insertPoint append at
			// the end of that line.
			if (segment < 0 || segment >= SweepLines.Count)
			{
				return false;//Did not add
			}
			SweepLineExtended line = SweepLines[segment];
			insertPoint(locationUtm, int.MaxValue, line);
			return true;
		}
		public override bool InsertVertex(int vertex1, int vertex2, Point location)
		{
			// insertPoint places the new point after the given index, so equal vertices step back
			// one place and insert before vertex1 instead.
			int profilePointIndex = getProfilePointIndex(vertex1, out var line);
			if (vertex1 == vertex2) {
				profilePointIndex--;
			}
			insertPoint(location, profilePointIndex, line);
			return true;//Did add
		}

		/// <summary>
		/// Without an explicit elevation, the point keeps its height relative to the terrain.
		/// Example: original Z 100 over terrain 102 gives an offset of 2; terrain 105 at the
		/// destination gives Z 103. A null terrain value at the destination falls back to the old
		/// Z.
		/// </summary>
		public bool MovePoint(int index, Point destLocationUtm, SweepLineExtended line = null, double? destElevation = null)
		{
			if (index >= 0)
			{
				line ??= SelectedSweepLine;
				var points = line.Points.ToList();
				if (index < points.Count)
				{
					var originalPoint = points[index];

					if (!destElevation.HasValue)
					{
						if (SelectedSurfaceRaster != null)
						{
							var elevation = RasterMorphs.GetRasterValueClosestQuad(SelectedSurfaceRaster, originalPoint.ToPoint());
							destElevation = RasterMorphs.GetRasterValueClosestQuad(SelectedSurfaceRaster, destLocationUtm);
							if (destElevation == SelectedSurfaceRaster.NullValue)
							{
								destElevation = null;
							}
							else if (elevation != SelectedSurfaceRaster.NullValue)
							{
								//Keep the point's offset from the terrain
								double offset = elevation - originalPoint.Z;
								destElevation -= offset;
							}
						}
					}

					if (!destElevation.HasValue)
					{
						//if still no value, just use the previous value
						destElevation = points[index].Z;
					}
					// Null-value or MinValue sentinels that were carried over from the old Z are
					// stored as 0.
					if ((SelectedSurfaceRaster != null && destElevation == SelectedSurfaceRaster.NullValue) ||
					    (SelectedSurfaceRaster == null && destElevation == double.MinValue))
						destElevation = 0;

					points[index] = destLocationUtm.To3D(destElevation.Value);
					// Assigning a new list, not editing in place, makes the line's Points setter
					// run, which drives the CanApply refresh.
					line.Points = points;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// index -1 inserts at the start (position index + 1); any index at or past Count - 1
		/// appends. Example: with 3 points, index 0 inserts at position 1 and index 2 appends.
		/// </summary>
		internal void insertPoint(Point locationUtm, int index, SweepLine line = null, double? elevationOfPoint = null)
		{
			if (index < -1)
			{
				throw new ArgumentOutOfRangeException(nameof(index));
			}
			line ??= SelectedSweepLine;
			if (line == null)
			{
				Telemetry.TrackTrace("Unexpected null in SelectedSweepLine!", SeverityLevel.Error, new[] { "LinesCount", SweepLines?.Count.ToString() ?? "NULL" });
				return;
			}
			//Only query kdtree if necessary
			if (elevationOfPoint == null)
			{
				// Elevation is tried in order: explicit value, surface lookup, nearest raster edge
				// node (0 if the tree is empty), then sentinel values mapped to 0.
				elevationOfPoint = SelectedSurface?.GetElevation(locationUtm, true);
			}
			if (elevationOfPoint == null && SelectedSurfaceRaster != null)
			{
				var p = GridHelpers.GetGridLocation(SelectedSurfaceRaster.Envelope, SelectedSurfaceRaster.CellHeight, locationUtm);
				// With a raster present, a missing KD tree throws rather than guessing an
				// elevation.
				if (SelectedSurfaceRaster.EdgesKdTree == null) throw new NullReferenceException(nameof(SelectedSurfaceRaster.EdgesKdTree));
				var node = SelectedSurfaceRaster.EdgesKdTree.NumberOfNodes != 0 ? SelectedSurfaceRaster.EdgesKdTree.NearestNode(p.X, p.Y) : null;
				elevationOfPoint = node?.Value ?? 0;
			}
			if ((SelectedSurfaceRaster != null && elevationOfPoint == SelectedSurfaceRaster.NullValue) ||
			    (SelectedSurfaceRaster == null && elevationOfPoint == double.MinValue))
				elevationOfPoint = 0;
			var linePoints = line.Points.ToList();
			if (index >= linePoints.Count - 1)
			{
				// If no elevation was found at all, the new point copies the Z of its neighbour or
				// of the last point.
				linePoints.Add(locationUtm.To3D(elevationOfPoint ?? linePoints.Last().Z));
			}
			else
			{
				linePoints.Insert(index + 1, locationUtm.To3D(elevationOfPoint ?? linePoints[index].Z));
			}
			line.Points = linePoints;
		}

		public bool DeletePoint(int index, SweepLine line)
		{
			// Only negative indices are rejected here. The new list is assigned back so the line's
			// setter runs.
			if (index >= 0)
			{
				var points = line.Points.ToList();
				points.RemoveAt(index);
				line.Points = points;
				return true;
			}
			return false;
		}
		public override bool DeleteVertex(int vertex)
		{
			int profilePointIndex = getProfilePointIndex(vertex, out var line);
			return DeletePoint(profilePointIndex, line);
		}

		/// <summary>
		/// Equality looks only at PropertiesXML. The selected line index and surface id are carried
		/// for ApplyGeometryState but ignored when comparing. The == operator treats two nulls as
		/// equal.
		/// </summary>
		public class SweepLinesGeometryState : GeometryState, IEquatable<SweepLinesGeometryState>
		{
			public string PropertiesXML { get; set; }
			public int SelectedSweepLineIndex { get; set; }
			public int? SelectedSurfaceId { get; internal set; }

			public static bool operator ==(SweepLinesGeometryState a, SweepLinesGeometryState b)
			{
				return a?.Equals(b) ?? b is null;
			}
			public static bool operator !=(SweepLinesGeometryState a, SweepLinesGeometryState b)
			{
				return !(a == b);
			}

			public override bool Equals(object obj)
			{
				if (obj is SweepLinesGeometryState state)
				{
					return Equals(state);
				}
				else
				{
					return base.Equals(obj);
				}
			}
			public bool Equals(SweepLinesGeometryState other)
			{
				if (other == null)
				{
					return false;
				}
				return PropertiesXML == other.PropertiesXML;
			}
			public override int GetHashCode()
			{
				return -1583628171 + EqualityComparer<string>.Default.GetHashCode(PropertiesXML);
			}
		}
		/// <summary>
		/// The XML covers this overlay's serialised properties; the lines are included through the
		/// LinesSerialised JSON string.
		/// </summary>
		internal SweepLinesGeometryState GetGeometryStateTyped()
		{
			//only saving what changes on move - profiles, group names, etc is not linked (cleared out in line extended so the weren't saved), that is probably good
			return new SweepLinesGeometryState()
			{
				PropertiesXML = XMLHelper.Serialize(this),
				SelectedSurfaceId = SelectedSurface?.Id,
				SelectedSweepLineIndex = SweepLines.IndexOf(SelectedSweepLine),
			};
		}
		public override GeometryState GetGeometryState() => GetGeometryStateTyped();

		public override void ApplyGeometryState(GeometryState state)
		{
			var ls = state as SweepLinesGeometryState ?? throw new InvalidOperationException("Must have a geometryState" + state);
			// Deserialising builds a temporary overlay; its constructor adds a default line, which
			// the LinesSerialised setter then replaces.
			var s = XMLHelper.Deserialize<SweepSurfaceOverlay>(ls.PropertiesXML);
			// The surface is restored only when the ids differ and the snapshot has one; if that
			// layer can no longer be found, the current surface is kept.
			if (SelectedSurface?.Id != ls.SelectedSurfaceId)
			{
				if (ls.SelectedSurfaceId.HasValue)
				{
					SelectedSurface = ElevationLayers.FindById(ls.SelectedSurfaceId.Value) as ElevationLayerVariables
					                  ?? SelectedSurface;
				}
			}
			// Copying into the existing Balance keeps the PropertyChanged subscription made in the
			// constructor.
			s.Balance.CopyTo(Balance);
			SweepLines.Clear();
			// Adding the lines to this collection rewires their raster accessors to this overlay,
			// not to the temporary one.
			SweepLines.AddAll(s.SweepLines);
			if (!SweepLines.Any())
			{
				AddLine(GetNewLineName());
			}
			SelectedSweepLine = SweepLines[ls.SelectedSweepLineIndex];
		}

		public override Point GetVertex(int vertex)
		{
			int profilePointIndex = getProfilePointIndex(vertex, out var line);
			// A vertex outside every line returns (0, 0) instead of throwing.
			return profilePointIndex < 0 ? new Point(0, 0) : line.Points2D.ElementAt(profilePointIndex);
		}

		/// <summary>
		/// Walks the lines, accumulating point counts. Example: with lines of 3 and 4 points,
		/// vertex 5 falls in the second line at index 2. Past the total it returns -1 with a null
		/// line.
		/// </summary>
		private int getProfilePointIndex(int vertex, out SweepLineExtended outDrainProfile)
		{
			outDrainProfile = null;
			int t = 0;
			foreach (SweepLineExtended profile in SweepLines)
			{
				IEnumerable<Point3D> localPoints = profile.Points;
				int max = t + localPoints.Count() - 1;
				if (vertex >= t && vertex <= max)
				{
					outDrainProfile = profile;
					return vertex - t;
				}
				t += localPoints.Count();
			}
			return -1;
		}

		public override string GetPolylineName(int polyline) => SweepLines[polyline].Name;

		public override List<Point> GetPolylinePoints(int polyline, bool asLatLon = false)
		{
			// Each UTM point is converted with the overlay's zone and hemisphere; Z is dropped in
			// both branches.
			return asLatLon
				? SweepLines[polyline].Points.Select(point => CoordsConvert.ConvertUtmToLl(point.X, point.Y, UtmZone, UtmNs)).ToList()
				: SweepLines[polyline].Points.ToPointsList();
		}

		IEnumerable<LineworkPath> IExportAsLinework.ExportAsLinework()
		{
			// Exports ComputedPoints rather than the edited Points, lazily, one path per line.
			foreach (SweepLineExtended line in SweepLines)
			{
				var lineWork = new LineworkPath()
				{
					LineColor = LineColor,
					Width = LineThickness,
					Path = line.ComputedPoints.Select(p => new XYZPoint<double>(p.X, p.Y, p.Z)).ToList(),
					Label = line.Name,
				};
				yield return lineWork;
			}
		}

		public SweepSurfaceOverlay()
		{
			// Lines read the raster through this overlay, so a surface change reaches every line
			// without rewiring. Both handlers are attached before the first AddLine, so the
			// initial line is wired too.
			SweepLines.CollectionChanged += (s, e) =>
			{
				foreach (SweepLineExtended line in e.NewItems ?? new List<SweepLineExtended>())
				{
					line.GetWorkingRaster = () => SelectedSurfaceRaster;
					line.GetSelectedSurfaceRaster = () => SelectedSurfaceRaster;
				}
			};
			SweepLines.CollectionChanged += (s, e) =>
			{
				foreach (SweepLineExtended newLine in e.NewItems ?? new List<SweepLineExtended>())
				{
					newLine.PropertyChanged += sweepline_PropertyChanged;
				}
				if (e.OldItems != null)
				{
					foreach (SweepLineExtended oldLine in e.OldItems)
					{
						oldLine.PropertyChanged -= sweepline_PropertyChanged;
					}
					// Reselects when the selected line is removed, so SelectedSweepLine never
					// points at a removed line after a removal.
					if (e.OldItems.Contains(_selectedSweepLine))
					{
						SelectedSweepLine = SweepLines.FirstOrDefault();
					}
				}
				OnPropertyChanged(nameof(CanApply));
			};
			Balance.PropertyChanged += (s, e) =>
			{
				// nameof yields just "CompactionRatio", so that change is forwarded under that
				// name; every other Balance change is forwarded as Balance.
				if (e.PropertyName == nameof(Balance.CompactionRatio))
				{
					OnPropertyChanged(nameof(Balance.CompactionRatio));
				}
				else
				{
					OnPropertyChanged(nameof(Balance));
				}
			};
			AddLine(GetNewLineName());
			// The display name is assigned after the first line has already been named.
			_displayName = Naming.SweepTool;
			ShowAngles = false;
			ShowDistances = false;
			ShowSlopes = false;
		}

		/// <summary>
		/// This is just <see cref="SweepSurfaceOverlay"/> but with the <paramref name="sourceLayer"/> as a feature
		/// </summary>
		public SweepSurfaceOverlay(BusyStatus mainWindowBusyStatus = null, IExportAsLinework sourceLayer = null, bool simplifySourceLayer = false) : this()
		{
			// Drops the default line and defers the import until a raster exists. The handler
			// unsubscribes itself before importing, so it runs once, and it is invoked right away
			// in case the raster is already available.
			SweepLines.Clear();
			PropertyChangedEventHandler importWhenRasterReady = null;
			importWhenRasterReady = (s, e) =>
			{
				if (SelectedSurfaceRaster != null)
				{
					PropertyChanged -= importWhenRasterReady;

					DispatcherHelper.RunOnUI(() =>
					{
						using (mainWindowBusyStatus?.Start("Calculating", false))
						{ ImportLayer(sourceLayer, simplifySourceLayer); }
					});

					// Adds a default line if the collection is still empty when this check runs.
					if (!SweepLines.Any())
					{
						AddLine(GetNewLineName());
					}
				}
			};
			PropertyChanged += importWhenRasterReady;
			importWhenRasterReady(null, null);
		}

		private void sweepline_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(SweepLineExtended.Points))
			{
				OnPropertyChanged(nameof(CanApply));
			}
		}

		public int ImportLayer(IExportAsLinework sourceLayer, bool simplifySourceLayer = true)
		{
			int count = 0;
			if (sourceLayer != null)
			{
				var lines = sourceLayer.ExportAsLinework().ToList();
				// 32 or more lines asks for confirmation; Cancel imports nothing and returns 0.
				if (lines.Count < 32 || MessageBoxResult.OK == MessageBoxHelper.ShowResult("Loading this many lines will take a long time to process, click OK to confirm. Cancel will load the tool without any data.", "Warning", MessageBoxButton.OKCancel, MessageBoxImage.Warning))
				{
					foreach (LineworkPath linework in lines)
					{
						var tempPoints = linework.Path.Select((p) => p.ToPoint3D()).ToList();
						if (simplifySourceLayer)
						{
							// Douglas-Peucker reduction with tolerance 2.
							tempPoints = tempPoints.DouglasPeuckerReduction3D(2).ToList();
						}
						// Paths with any missing Z, or with every Z equal to 0, are re-sampled
						// from the raster. This branch dereferences SelectedSurfaceRaster and
						// falls back to the nearest edge node.
						if (linework.Path.Any(p => !p.HasZ) || linework.Path.All(p => p.HasZ && p.Z == 0))
						{
							for (int i = 0; i < tempPoints.Count; i++)
							{
								var localPoint = tempPoints[i].ToPoint();
								var newZ = SelectedSurfaceRaster?.GetElevation(localPoint);
								if ( !newZ.HasValue )
								{
									var gridPoint = RasterMorphs.UTM2GridPoint(SelectedSurfaceRaster, localPoint);
									var newZTreeNode = SelectedSurfaceRaster.EdgesKdTree.NearestNode(gridPoint.X, gridPoint.Y);
									newZ = newZTreeNode.Value;
								}
								tempPoints[i] = new Point3D(localPoint.X, localPoint.Y, newZ.Value);
							}
						}
						SweepLineExtended nL = new SweepLineExtended
						{
							Points = tempPoints,

							GetWorkingRaster = () => SelectedSurfaceRaster,
							GetSelectedSurfaceRaster = () => SelectedSurfaceRaster,
						};
						AddDefaultProfile(nL);
						count++;
						lock (SweepLines)
						{
							// The source label is kept unless it is empty or already used;
							// otherwise a generated name is given.
							nL.Name = string.IsNullOrEmpty(linework.Label) || SweepLines.Any((l) => l.Name == linework.Label) ? GetNewLineName() : linework.Label;
							SweepLines.Add(nL);
						}
					}
				}
			}
			return count;
		}

		public SweepSurfaceOverlay(bool isSelected, double opacity) : this()
		{
			IsSelected = isSelected;
			Opacity = opacity;
		}

		public System.Collections.Generic.List<IFeature> GetShapes(ref FeatureSet featureSet, CsvExportMode csvExportMode)
		{
			// Names are passed in collection order, matching the lines' order.
			return GetShapesNamed(ref featureSet, csvExportMode, SweepLines.Select(SL => SL.Name));
		}

		/// <summary>
		/// Baseline for RequiresPersistence; previewedState is the baseline for RequiresUpdate.
		/// Both are set by SetupWhenEditWindowLoaded.
		/// </summary>
		[JsonIgnore, XmlIgnore]
		internal SweepLinesGeometryState originalState;
		[JsonIgnore, XmlIgnore]
		internal SweepLinesGeometryState previewedState;

		/// <summary>
		/// make sure instance objects not being used was updated before calling
		/// </summary>
		internal void SetupWhenEditWindowLoaded()
		{
			// Both baselines start from the same snapshot, so neither update nor persistence is
			// required until the geometry changes.
			originalState = GetGeometryStateTyped();
			previewedState = originalState;
		}

		internal readonly List<LayerVariables> createdDesignSurfaces = new List<LayerVariables>();
	}
}
