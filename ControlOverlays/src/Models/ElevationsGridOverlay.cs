/*
 * Lays a rotated grid of square cells around a centre point, samples the active elevation layers
 * at each grid node, and turns those samples into a thumbnail, a map drawing, KML placemarks,
 * shapefile features, point markers and CSV rows. The grid's shape comes from Center, Angle,
 * CellSize, AreaLength and AreaWidth. Most setters that change what is drawn increment
 * _stateCounter and raise property-changed notifications. GridPoints lists the node positions, and
 * GetElevations samples the layers at one node. Each exporter first picks an offset from
 * ElevationsValueMode (layer mean, centre elevation or zero), then walks the nodes. MoveVertex and
 * GetVertex map six editing handles onto the same properties.
 */
using System.Collections.Generic;
using System.Data;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml.Serialization;
using CommonLib.HelperCode;
using CommonWindows;
using ControlLayerManagement.Models;
using DotSpatial.Data;
using DotSpatial.Projections;
using MapLib;
using SharpKml.Base;
using SharpKml.Dom;
using DotSpatial.Topology;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using DotSpatialHelpers;
using System.Windows.Threading;
using Shapes2DHelper;
using CommonLib;

namespace ControlOverlays.Models
{
	[DataContract]
	public class ElevationsGridOverlay : LayerVariables, IGeometryLayer, IExportToKml, IExportAsMarkers, IExportToShapefile, IExportToCsv, IDrawing
	{
		/// <summary>
		/// Lower bound for the cell size, applied by both the parameterised constructor and the
		/// CellSize setter; it is a static field, not a constant.
		/// </summary>
		public static double MIN_CELL_SIZE = 5;
		/// <summary>
		/// Upper bound used when DisplayDecimalPlaces is clamped.
		/// </summary>
		public static int MAX_DECIMAL_PLACES = 6;

		public const string MAPPER_ID_PREFIX = "ElevationsGridOverlay";
		/// <summary>
		/// Handle indices shared by MoveVertex and GetVertex; VertexCount reports the six of them.
		/// </summary>
		public const int VERTEX_INDEX_CENTER = 0;
		public const int VERTEX_INDEX_CELL_SIZE = 1;
		public const int VERTEX_LENGTH = 2;
		public const int VERTEX_WIDTH = 3;
		public const int VERTEX_LENGTH2 = 4;
		public const int VERTEX_WIDTH2 = 5;

		private Canvas _thumbviewCanvas;
		private LayerVariablesCollection _elevationLayers;
		private Point _center;
		private int _utmZone = 0;
		private string _utmZoneNs_ = "S";
		private double _angle = 90;
		private double _cellSize = 100;
		private double _areaWidth;
		private double _areaLength;
		private string _textFont = "Arial";
		private double _textSize = 8;
		private int _displayDecimalPlaces = 2;
		private bool _displayUnits = true;
		private ElevationsGridValueMode _elevationsGridValueMode;
		private ElevationsGridSourceMode _elevationsSourceMode;
		/// <summary>
		/// Incremented by the setters that alter geometry or labels and exposed through
		/// StateCounter.
		/// </summary>
		protected volatile int _stateCounter;
		private string _mapperId = null;
		/// <summary>
		/// Reused by every CreateThumbview call, which overwrites its pixel size, geographic origin
		/// and geographic size before drawing.
		/// </summary>
		private readonly GeoToPixelTransform _geoToPixelTransform = new GeoToPixelTransform();

		public ElevationsGridOverlay()
		{
			_displayName = "Elevations Grid";
			LinkedToSurfaces = true;

			OverlayEditor.InitializeProperties(this, "Angle", "CellSize", "TextFont", "TextSize", "DisplayDecimalPlaces", "ElevationsValueMode", "ElevationsSourceMode", "LinkedToSurfaces", "DisplayUnits");
		}

		/// <summary>
		/// Chains to the default constructor, so the display name and editor properties are set up
		/// first. The fields are then assigned directly, bypassing the setters: no notifications
		/// are raised and the 2 * cellSize minimum on the area sizes is not enforced here.
		/// </summary>
		public ElevationsGridOverlay(LayerVariablesCollection elevationLayers, Point center, double cellSize, double angle, double areaLength, double areaWidth) : this()
		{
			_elevationLayers = elevationLayers;
			_center = center;
			_cellSize = cellSize;
			if (_cellSize < MIN_CELL_SIZE)
				_cellSize = MIN_CELL_SIZE;
			_angle = angle;
			_areaWidth = areaWidth;
			_areaLength = areaLength;
		}

		[XmlIgnore]
		public LayerVariablesCollection ElevationLayers
		{
			get => _elevationLayers;
			set
			{
				if (_elevationLayers == value)
					return;
				_elevationLayers = value;
				OnPropertyChanged();
			}
		}

		[DataMember]
		public Point Center
		{
			get => _center;
			set
			{
				// Unlike Angle, there is no equality check, so assigning the same point still
				// bumps the counter and notifies.
				_center = value;
				_stateCounter++;
				OnPropertyChanged();
			}
		}

		[DataMember]
		public int UtmZone
		{
			get => _utmZone;
			set
			{
				// Neither UtmZone nor UtmNs touches _stateCounter; they are only read when
				// exporting coordinates.
				_utmZone = value;
				OnPropertyChanged();
			}
		}

		[DataMember]
		public string UtmNs
		{
			get => _utmZoneNs_;
			set
			{
				_utmZoneNs_ = value;
				OnPropertyChanged();
			}
		}

		[DataMember]
		public double Angle
		{
			get => _angle;
			set
			{
				if (_angle == value)
					return;

				_angle = value;
				_stateCounter++;
				OnPropertyChanged();
			}
		}

		[DataMember]
		public double CellSize
		{
			get => _cellSize;
			set
			{
				// Keeps each area dimension at least two cells. For example, with CellSize set to
				// 60 and AreaLength at 100, 60 > 50, so AreaLength becomes 120. The AreaLength and
				// AreaWidth notifications are raised after the CellSize one.
				var d = value < MIN_CELL_SIZE ? MIN_CELL_SIZE : value;
				_cellSize = d;

				var lenChanged = false;
				if (_cellSize > _areaLength / 2)
				{
					_areaLength = _cellSize * 2;
					lenChanged = true;
				}

				var widChanged = false;
				if (_cellSize > _areaWidth / 2)
				{
					_areaWidth = _cellSize * 2;
					widChanged = true;
				}

				_stateCounter++;
				OnPropertyChanged();
				if (lenChanged) OnPropertyChanged(nameof(AreaLength));
				if (widChanged) OnPropertyChanged(nameof(AreaWidth));
			}
		}

		[DataMember]
		public double AreaWidth
		{
			get => _areaWidth;
			set
			{
				// Clamps to two cells. With CellSize 100, a value of 150 becomes 200, which gives
				// floor(200 / 2 / 100) = 1 cell on each side of the centre.
				var minVal = 2 * _cellSize;
				var newVal = value < minVal ? minVal : value;

				_areaWidth = newVal;
				_stateCounter++;
				OnPropertyChanged();
			}
		}

		[DataMember]
		public double AreaLength
		{
			get => _areaLength;
			set
			{
				// Same two-cell minimum as AreaWidth, applied along the length axis.
				var minVal = 2 * _cellSize;
				var newVal = value < minVal ? minVal : value;

				_areaLength = newVal;
				_stateCounter++;
				OnPropertyChanged();
			}
		}

		[DataMember]
		public string TextFont
		{
			get => _textFont;
			set
			{
				if (_textFont == value)
					return;

				_textFont = value;
				_stateCounter++;
				OnPropertyChanged();
			}
		}

		[DataMember]
		public double TextSize
		{
			get => _textSize;
			set
			{
				if (_textSize == value)
					return;
				_textSize = value;
				_stateCounter++;
				OnPropertyChanged();
			}
		}

		[DataMember]
		public int DisplayDecimalPlaces
		{
			get => _displayDecimalPlaces;
			set
			{
				// Clamps into [0, MAX_DECIMAL_PLACES] before the equality check, so asking for 9
				// while already at 6 changes nothing and raises nothing.
				var val = value > MAX_DECIMAL_PLACES ? MAX_DECIMAL_PLACES : value;
				if (val < 0)
					val = 0;
				if (_displayDecimalPlaces == val)
					return;
				_displayDecimalPlaces = val;
				_stateCounter++;
				OnPropertyChanged();
			}
		}

		[DataMember]
		public bool DisplayUnits
		{
			get => _displayUnits;
			set
			{
				_displayUnits = value;
				_stateCounter++;
				OnPropertyChanged();
			}
		}

		[DataMember]
		public ElevationsGridValueMode ElevationsValueMode
		{
			get => _elevationsGridValueMode;
			set
			{
				_elevationsGridValueMode = value;
				_stateCounter++;
				OnPropertyChanged();
			}
		}

		[DataMember]
		public ElevationsGridSourceMode ElevationsSourceMode
		{
			get => _elevationsSourceMode;
			set
			{
				_elevationsSourceMode = value;
				_stateCounter++;
				OnPropertyChanged();
			}
		}

		[XmlIgnore]
		public int StateCounter => _stateCounter;

		[XmlIgnore]
		public Point LengthNodePoint => Utility.RotatePointDeg(Center, AreaLength / 2, 90 - Angle);

		[XmlIgnore]
		public Point LengthNodePoint2 => Utility.RotatePointDeg(Center, AreaLength / 2, 270 - Angle);

		[XmlIgnore]
		public Point WidthNodePoint => Utility.RotatePointDeg(Center, AreaWidth / 2, 180 - Angle);

		[XmlIgnore]
		public Point WidthNodePoint2 => Utility.RotatePointDeg(Center, AreaWidth / 2, 360 - Angle);

		[XmlIgnore]
		public Point CellSizeNodePoint => Utility.RotatePointDeg(Center, CellSize, 90 - Angle);

		[XmlIgnore]
		public override string MapperId
		{
			get
			{
				// Built from the prefix and Id on first read and then cached, so a later change of
				// Id is not reflected unless the setter resets it.
				if (_mapperId == null)
					_mapperId = MAPPER_ID_PREFIX + Id;
				return _mapperId;
			}
			set => _mapperId = value;
		}

		[XmlIgnore]
		public Point HCenterLineStart
		{
			get
			{
				// The horizontal centre line runs through Center across the full AreaLength, from
				// the angle + 180 side to the angle side.
				var angle = 90 - Angle;
				return Utility.RotatePointDeg(Center, AreaLength / 2, angle + 180);
			}
		}

		[XmlIgnore]
		public Point HCenterLineEnd
		{
			get
			{
				var angle = 90 - Angle;
				return Utility.RotatePointDeg(Center, AreaLength / 2, angle);
			}
		}

		[XmlIgnore]
		public Point VCenterLineStart
		{
			get
			{
				// The vertical centre line spans AreaWidth at right angles to the horizontal one.
				var angle = 90 - Angle;
				return Utility.RotatePointDeg(Center, AreaWidth / 2, angle + 90);
			}
		}

		[XmlIgnore]
		public Point VCenterLineEnd
		{
			get
			{
				var angle = 90 - Angle;
				return Utility.RotatePointDeg(Center, AreaWidth / 2, angle - 90);
			}
		}

		protected override BitmapSource CreateThumbview(int width, int height)
		{
			// A cached bitmap is returned before any size check or redraw.
			var cachedThumbview = GetCachedThumbview(width, height);
			if (cachedThumbview != null)
				return cachedThumbview;

			if (width == 0 || height == 0)
				return null;

			// The canvas is created once and reused, and its children are cleared on every
			// rebuild.
			if (_thumbviewCanvas == null)
				_thumbviewCanvas = new Canvas {SnapsToDevicePixels = true};

			_thumbviewCanvas.Children.Clear();

			// The positive and negative brushes come from this editor type; without it nothing is
			// drawn or cached.
			var editor = Editor as ElevationsGridOverlayEditor;
			if (editor == null)
				return null;

			var pt = Center;
			var angle = 90 - Angle;
			var hLineStart = Utility.RotatePointDeg(pt, AreaLength / 2, angle + 180);
			var hLineEnd = Utility.RotatePointDeg(pt, AreaLength / 2, angle);
			var vLineStart = Utility.RotatePointDeg(pt, AreaWidth / 2, angle + 90);
			var vLineEnd = Utility.RotatePointDeg(pt, AreaWidth / 2, angle - 90);

			// Shifting the horizontal centre line by minus and plus half the width gives the four
			// corners of the area. They are only used to size the view extent.
			Utility.OffsetLine(hLineStart, hLineEnd, -AreaWidth / 2, angle + 90, out var ll, out var ul);
			Utility.OffsetLine(hLineStart, hLineEnd, AreaWidth / 2, angle + 90, out var ur, out var lr);

			var imageAspect = width / (double) height;
			_geoToPixelTransform.PixelSize = new Size(width, height);
			_geoToPixelTransform.GeoOrigin = Utility.GetAdjustedExtent(new List<Point> {ll, ur, lr, ul}, imageAspect, 1.2, out var uiSize);
			_geoToPixelTransform.GeoSize = uiSize;

			var nHCellsOneSide = 0;
			var nVCellsOneSide = 0;
			if (CellSize > 0)
			{
				// Counts whole cells on each side of the centre; the totals below are always odd.
				// For example, AreaWidth 250 and CellSize 100 give floor(1.25) = 1, so 3 lines
				// across.
				nHCellsOneSide = (int) Math.Floor(AreaWidth / 2 / CellSize);
				nVCellsOneSide = (int) Math.Floor(AreaLength / 2 / CellSize);
			}

			var nHCells = 1 + 2 * nHCellsOneSide;
			var nVCells = 1 + 2 * nVCellsOneSide;

			// Draws the lines that cross the length axis, stepping one cell at a time from the far
			// negative side.
			var curOffset = -nVCellsOneSide * CellSize;
			for (var i = 0; i < nVCells; i++)
			{
				Utility.OffsetLine(vLineStart, vLineEnd, curOffset, angle, out ll, out ul);

				var pl = _geoToPixelTransform.GetPixelCoordinate(ll);
				var pu = _geoToPixelTransform.GetPixelCoordinate(ul);
				var line = Utility.CreateLinePath(pl, pu, Colors.LightGray, 0.5, DashStyles.Solid);
				_thumbviewCanvas.Children.Add(line);

				curOffset += CellSize;
			}

			var curHOffset = -nHCellsOneSide * CellSize;
			for (var i = 0; i < nHCells; i++)
			{
				Utility.OffsetLine(hLineStart, hLineEnd, curHOffset, angle + 90, out ll, out ul);

				var pl = _geoToPixelTransform.GetPixelCoordinate(ll);
				var pu = _geoToPixelTransform.GetPixelCoordinate(ul);
				var line = Utility.CreateLinePath(pl, pu, Colors.LightGray, 0.5, DashStyles.Solid);
				_thumbviewCanvas.Children.Add(line);

				var center = Utility.GetCenter(ll, ul);
				// curOffset is reused from the loop above and reset for each column of nodes.
				curOffset = -nVCellsOneSide * CellSize;
				for (var j = 0; j < nVCells; j++)
				{
					var ptGrid = Utility.OffsetPoint(center, curOffset, angle);

					// Samples with a zero offset, so dot colour follows the sign of the raw first
					// elevation. A value of exactly 0 gets the negative brush here, unlike
					// GetDrawing.
					var elevation = GetElevation(ptGrid);
					if (elevation != null)
					{
						var ellipse = new Ellipse {Width = 2, Height = 2};
						ptGrid = _geoToPixelTransform.GetPixelCoordinate(ptGrid);
						// The 2 x 2 ellipse is shifted by 1 pixel so that it is centred on the
						// node.
						Canvas.SetLeft(ellipse, ptGrid.X - 1);
						Canvas.SetTop(ellipse, ptGrid.Y - 1);
						ellipse.Fill = elevation > 0 ? editor.ElevationPositiveBrush : editor.ElevationNegativeBrush;
						_thumbviewCanvas.Children.Add(ellipse);
					}

					curOffset += CellSize;
				}

				curHOffset += CellSize;
			}

			// Finish rendering and return
			var bitmap = Utility.RenderToBitmap(_thumbviewCanvas, new Size(width, height));
			// Only a successfully rendered bitmap is cached.
			if (bitmap != null)
				SetCacheThumbview(bitmap);
			return bitmap;
		}

		public bool MoveVertex(int vertex, int feature, Point coordinates)
		{
			double distance;
			double angle;

			switch (vertex)
			{
				case VERTEX_INDEX_CENTER:
					Center = coordinates;
					break;
				case VERTEX_INDEX_CELL_SIZE:
					// The cell size becomes the distance to the centre; the CellSize setter then
					// clamps it and may enlarge the area.
					distance = (Center - coordinates).Length;
					CellSize = distance;
					break;
				case VERTEX_LENGTH:
					distance = Utility.GetDistanceAngle(Center, coordinates, out angle);
					// Wraps negative results into [0, 360). For example, a raw angle of 120 gives
					// 90 - 120 = -30, which becomes 330.
					angle = 90 - angle; // angles are reversed

					if (angle < 0)
						angle += 360;

					var raised = false;
					// _angle is written directly so that the Angle notification is raised only
					// after AreaLength has been updated; the counter is bumped by hand to match.
					if (_angle != angle)
					{
						_angle = angle;
						_stateCounter++;
						raised = true;
					}

					AreaLength = distance * 2;
					if (raised)
						OnPropertyChanged(nameof(Angle));
					break;
				case VERTEX_LENGTH2:
					// The second length handle only resizes; it does not rotate the grid.
					distance = (Center - coordinates).Length;
					AreaLength = distance * 2;
					break;
				case VERTEX_WIDTH:
				// Both width handles set the full width to twice their distance from the centre,
				// with no rotation.
				case VERTEX_WIDTH2:
					distance = (Center - coordinates).Length;
					AreaWidth = distance * 2;
					break;
				default:
					// Unknown indices leave the grid unchanged and report failure.
					return false;
			}

			return true;
		}

		public bool AddVertex(Point coordinates, int segment)
		{
			// The grid has exactly six handles, so adding, inserting or deleting vertices throws.
			throw new NotSupportedException();
		}

		public bool InsertVertex(int vertex1, int vertex2, Point newPoint)
		{
			throw new NotSupportedException();
		}

		public bool DeleteVertex(int index)
		{
			throw new NotSupportedException();
		}

		public GeometryState GetGeometryState()
		{
			return null;
		}

		public void ApplyGeometryState(GeometryState state)
		{
		}

		public GeometryValidityErrors IsGeometryValid()
		{
			return default(GeometryValidityErrors);
		}

		public Point GetVertex(int vertex)
		{
			switch (vertex)
			{
				case VERTEX_INDEX_CENTER:
					return Center;
				case VERTEX_INDEX_CELL_SIZE:
					return CellSizeNodePoint;
				case VERTEX_LENGTH:
					return LengthNodePoint;
				case VERTEX_WIDTH:
					return WidthNodePoint;
				case VERTEX_LENGTH2:
					return LengthNodePoint2;
				case VERTEX_WIDTH2:
					return WidthNodePoint2;
			}

			// An unknown index yields the origin rather than an error.
			return new Point(0, 0);
		}

		public int VertexCount => 6;

		/// <summary>
		/// The elevations are relative to an offset. Usually this is relative to the first
		/// elevation we find (typically the lightning topo data). The data could be an elevation
		/// difference between surfaces (asbuilt) or could be the offset to the average elevation or
		/// the center elevation.
		/// </summary>
		public List<double> GetElevations(Point location, double offsetFrom)
		{
			// The result keeps the order of ElevationLayers, so element 0 is the first qualifying
			// layer. Callers use it for colour and the main label. For example, with an offset of
			// 100 in mean mode, a surface reading 105 and a difference surface reading 2 give [5,
			// 2].
			var elevations = ElevationLayers;
			var sourceMode = ElevationsSourceMode;

			if (elevations == null || elevations.Count == 0)
				return new List<double>();

			var list = new List<double>();

			var count = elevations.Count;
			for (var i = 0; i < count; i++)
			{
				// Items that are not ElevationLayerVariables, or are inactive, are skipped.
				var elevation = elevations[i] as ElevationLayerVariables;
				if (elevation == null || !elevation.IsActive)
					continue;

				// Base surfaces always qualify; overlay layers qualify only as difference
				// surfaces.
				if (elevation.IsOverlay)
				{
					if (elevation.SurfaceType != SurfaceType.DifferenceSurface)
					{
						continue;
					}
				}

				if (sourceMode == ElevationsGridSourceMode.SelectedLayers && !elevation.IsSelected)
				{
					continue;
				}

				// A null result means the layer has no value at this location, and the layer is
				// skipped.
				var elev = elevation.GetElevation(location, true);
				if (elev != null)
				{
					// Difference surfaces already hold a height change, so in mean-offset mode
					// they are not shifted by the mean; later layers still are.
					var layerOffset = offsetFrom;
					if (elevation.SurfaceType == SurfaceType.DifferenceSurface && ElevationsValueMode == ElevationsGridValueMode.OffsetFromMeanElevation)
						layerOffset = 0;
					list.Add((double) elev - layerOffset);
					// In TopLayer mode only the first active surface that returns a height
					// is used, so the list holds at most one value.
					if (sourceMode == ElevationsGridSourceMode.TopLayer)
						break;
				}
			}

			return list;
		}

		public double GetElevationsMean()
		{
			var elevations = ElevationLayers;
			var sourceMode = ElevationsSourceMode;

			if (elevations == null || elevations.Count == 0)
				return 0;

			var total = 0.0;
			var count = 0;
			// Uses each layer's whole-grid mean, not the values at the grid nodes.
			foreach (ElevationLayerVariables elevation in elevations)
			{
				if (elevation == null || !elevation.IsActive)
					continue;

				// Overlays are excluded outright, difference surfaces included, so the mean covers
				// only base surfaces.
				if (elevation.IsOverlay)
					continue;

				if (sourceMode == ElevationsGridSourceMode.SelectedLayers && !elevation.IsSelected)
				{
					continue;
				}

				// The layer means are averaged without weighting. For example, means of 100 and
				// 110 give 105.
				total += elevation.GridLayer.Stats.Mean;
				count++;
			}

			// Zero when no layer qualifies, which makes mean mode behave like no offset.
			if (count == 0)
				return 0;

			return total / count;
		}

		public double? GetElevation(Point location)
		{
			// Raw value of the first qualifying layer, or null when none has data here.
			var elevations = GetElevations(location, 0);
			if (elevations == null || elevations.Count <= 0)
				return null;
			return elevations[0];
		}

		public string FormatElevations(List<double> elevations, string lineSeparator, out int linesCount)
		{
			// linesCount ends up equal to the number of values. Callers in this class pass
			// non-empty lists; an empty one would fail at elevations[0].
			linesCount = 1;
			if (elevations.Count == 1)
				return Utility.FormatDistance(elevations[0], DisplayDecimalPlaces, DisplayUnits);

			var sb = new StringBuilder();
			sb.Append(Utility.FormatDistance(elevations[0], DisplayDecimalPlaces, DisplayUnits));
			for (var i = 1; i < elevations.Count; i++)
			{
				sb.Append(lineSeparator);
				sb.Append(Utility.FormatDistance(elevations[i], DisplayDecimalPlaces, DisplayUnits));
				linesCount++;
			}

			return sb.ToString();
		}

		[XmlIgnore]
		public List<Point> GridPoints
		{
			get
			{
				// Recomputed on every read, which is relatively costly. The outer loop walks
				// across the width and the inner loop along the length. For example, AreaWidth
				// 200, AreaLength 400 and CellSize 100 give 3 * 5 = 15 points, in grid
				// coordinates.
				var points = new List<Point>();

				var angle = 90 - Angle;
				var hLineStart = HCenterLineStart;
				var hLineEnd = HCenterLineEnd;
				var vLineStart = VCenterLineStart;
				var vLineEnd = VCenterLineEnd;

				Utility.OffsetLine(hLineStart, hLineEnd, -AreaWidth / 2, angle + 90, out var ll, out var ul);

				var nHCellsOneSide = 0;
				var nVCellsOneSide = 0;
				if (CellSize > 0)
				{
					nHCellsOneSide = (int) Math.Floor(AreaWidth / 2 / CellSize);
					nVCellsOneSide = (int) Math.Floor(AreaLength / 2 / CellSize);
				}

				var nHCells = 1 + 2 * nHCellsOneSide;
				var nVCells = 1 + 2 * nVCellsOneSide;

				double curOffset;

				var curHOffset = -nHCellsOneSide * CellSize;
				for (var i = 0; i < nHCells; i++)
				{
					Utility.OffsetLine(hLineStart, hLineEnd, curHOffset, angle + 90, out ll, out ul);
					var center = Utility.GetCenter(ll, ul);
					curOffset = -nVCellsOneSide * CellSize;
					for (var j = 0; j < nVCells; j++)
					{
						var ptGrid = Utility.OffsetPoint(center, curOffset, angle);

						points.Add(ptGrid);

						curOffset += CellSize;
					}

					curHOffset += CellSize;
				}

				return points;
			}
		}

		public Folder GetKmlFeatures(int startStyleId, out List<SharpKml.Dom.Style> styles)
		{
			// Style ids carry startStyleId so that several overlays in one KML document get
			// distinct ids; the styles are handed back through the out parameter.
			var pointBlueStyle = new SharpKml.Dom.Style
			{
				Id = "pointBlueStyle" + startStyleId,
				Label = new LabelStyle
				{
					Color = new Color32(255, 255, 255, 255),
					Scale = TextSize / 8 * .6
				},
				Icon = new IconStyle
				{
					Color = new Color32(255, 255, 0, 0),
					Icon = new IconStyle.IconLink(new Uri("http://maps.google.com/mapfiles/kml/pal2/icon26.png")),
					Scale = .2
				},
				Balloon = new BalloonStyle()
			};
			var pointRedStyle = new SharpKml.Dom.Style
			{
				Id = "pointRedStyle" + startStyleId,
				Label = new LabelStyle
				{
					Color = new Color32(255, 255, 255, 255),
					Scale = TextSize / 8 * .6
				},
				Icon = new IconStyle
				{
					Color = new Color32(255, 0, 0, 255),
					Icon = new IconStyle.IconLink(new Uri("http://maps.google.com/mapfiles/kml/pal2/icon26.png")),
					Scale = .2
				},
				Balloon = new BalloonStyle()
			};

			// The first style marks non-negative values and the second marks negative ones.
			styles = new List<SharpKml.Dom.Style> {pointBlueStyle, pointRedStyle};

			var folder = new Folder
			{
				Name = string.IsNullOrEmpty(DisplayName) ? "Elevations grid" : DisplayName
			};

			// Zone number followed by hemisphere letter, for example zone 33 with "S" gives "33S".
			var utm = $"{UtmZone}{UtmNs}";

			var posStyleUrl = new Uri("#" + pointBlueStyle.Id, UriKind.Relative);
			var negStyleUrl = new Uri("#" + pointRedStyle.Id, UriKind.Relative);

			var offsetFrom = 0.0;
			// In centre mode, a centre with no elevation yields an offset of 0; any other mode
			// also uses 0.
			if (ElevationsValueMode == ElevationsGridValueMode.OffsetFromMeanElevation)
			{
				offsetFrom = GetElevationsMean();
			}
			else if (ElevationsValueMode == ElevationsGridValueMode.OffsetFromCenterElevation)
			{
				offsetFrom = GetElevation(Center).GetValueOrDefault();
			}
			
			var latitude = 0.0;
			var longitude = 0.0;
			foreach (var pointGrid in GridPoints)
			{
				// Passes Y before X and writes the result into the latitude and longitude
				// variables, which are reused for every node.
				CoordsConvert.IUTM2LatLon(pointGrid.Y, pointGrid.X, utm, ref latitude, ref longitude);

				var elevations = GetElevations(pointGrid, offsetFrom);
				if (elevations.Count <= 0)
					continue;

				// The first value picks the style and the name; zero counts as positive.
				var pm = new Placemark
				{
					StyleUrl = elevations[0] >= 0 ? posStyleUrl : negStyleUrl,
					Name = Utility.FormatDistance(elevations[0], DisplayDecimalPlaces, DisplayUnits),
					Geometry = new SharpKml.Dom.Point
					{
						Coordinate = new SharpKml.Base.Vector(
							latitude,
							longitude)
					}
				};
				if (elevations.Count > 1)
				{
					// The remaining values go into the balloon description, separated by HTML line
					// breaks. RemoveAt only alters this node's own list.
					elevations.RemoveAt(0);
					pm.Description = new Description
					{
						Text = FormatElevations(elevations, "<br/>", out _)
					};
				}

				folder.AddFeature(pm);
			}

			return folder;
		}

		public List<IFeature> GetShapes(ref FeatureSet featureSet, CsvExportMode csvExportMode)
		{
			// Column indices, matching the order in which the columns are added below.
			const int Layer = 0;
			const int Label = 1;
			const int Elevation = 2;
			const int Elevation2 = 3;
			const int Elevation3 = 4;
			const int OffsetType = 5;
			const int Positive = 6;

			// The schema and projection are only created when the caller passes null; an existing
			// set is appended to unchanged.
			if (featureSet == null)
			{
				featureSet = new FeatureSet(FeatureType.Point);
				featureSet.DataTable.Columns.Add(new DataColumn("Layer", typeof(string)));
				featureSet.DataTable.Columns.Add(new DataColumn("Label", typeof(string)));
				featureSet.DataTable.Columns.Add(new DataColumn("Elevation", typeof(double)));
				featureSet.DataTable.Columns.Add(new DataColumn("Elevation2", typeof(double)));
				featureSet.DataTable.Columns.Add(new DataColumn("Elevation3", typeof(double)));
				featureSet.DataTable.Columns.Add(new DataColumn("OffsetType", typeof(int)));
				featureSet.DataTable.Columns.Add(new DataColumn("Positive", typeof(bool)));

				switch (csvExportMode)
				{
					case CsvExportMode.LatLon:
						featureSet.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
						break;
					case CsvExportMode.Utm:
						featureSet.Projection = LayerVariables.GetUTMProjectionInfo(UtmZone, UtmNs);
						break;
					default:
						// Any export mode other than LatLon or Utm is rejected.
						throw new NotSupportedException($"Whelp! We don't seem to support this here: {csvExportMode}");
				}

				featureSet.CoordinateType = DotSpatial.Data.CoordinateType.Z;
			}

			var shapes = new List<IFeature>();

			var offsetFrom = 0.0;
			if (ElevationsValueMode == ElevationsGridValueMode.OffsetFromMeanElevation)
			{
				offsetFrom = GetElevationsMean();
			}
			else if (ElevationsValueMode == ElevationsGridValueMode.OffsetFromCenterElevation)
			{
				offsetFrom = GetElevation(Center).GetValueOrDefault();
			}

			var utm = $"{UtmZone}{UtmNs}";

			double y = 0;
			double x = 0;
			foreach (var point in GridPoints)
			{
				// Sampled with a zero offset, so the Elevation columns hold raw values. The offset
				// is applied only to the label and the Positive flag.
				var elevations = GetElevations(point, 0);
				if (elevations.Count <= 0)
					continue;

				DotSpatial.Topology.Point token;
				switch (csvExportMode)
				{
					case CsvExportMode.LatLon:
						// y receives latitude and x longitude, so the feature is stored as
						// (longitude, latitude, elevation).
						CoordsConvert.IUTM2LatLon(point.Y, point.X, utm, ref y, ref x);
						token = new DotSpatial.Topology.Point(x, y, elevations[0]);
						break;
					case CsvExportMode.Utm:
						token = new DotSpatial.Topology.Point(point.X, point.Y, elevations[0]);
						break;
					default:
						throw new NotSupportedException($"Whelp! We don't seem to support this here: {csvExportMode}");
				}

				var feature = featureSet.AddFeature(token);
				// Subtracts the offset from the first value for every layer type. For example, an
				// elevation of 112.5 with a mean of 110 gives a label of 2.5 and Positive true.
				var offsetVal = elevations[0] - offsetFrom;
				feature.DataRow.BeginEdit();
				feature.DataRow[Layer] = DisplayName;
				feature.DataRow[Label] = Utility.FormatDistance(offsetVal, DisplayDecimalPlaces, DisplayUnits);
				feature.DataRow[Elevation] = elevations[0];
				// A missing second or third value is written as 0; values beyond the third are not
				// stored.
				feature.DataRow[Elevation2] = elevations.Count >= 2 ? elevations[1] : 0;
				feature.DataRow[Elevation3] = elevations.Count >= 3 ? elevations[2] : 0;
				// Stores the mode's underlying integer value.
				feature.DataRow[OffsetType] = (int)ElevationsValueMode;
				feature.DataRow[Positive] = offsetVal >= 0;
				feature.DataRow.EndEdit();
				shapes.Add(feature);
			}

			return shapes;
		}

		public IEnumerable<PointLabel> ExportMarkers()
		{
			// This is a lazy iterator, so the offset is computed only when enumeration starts,
			// from the settings at that moment.
			var offsetFrom = 0.0;
			if (ElevationsValueMode == ElevationsGridValueMode.OffsetFromMeanElevation)
			{
				offsetFrom = GetElevationsMean();
			}
			else if (ElevationsValueMode == ElevationsGridValueMode.OffsetFromCenterElevation)
			{
				offsetFrom = GetElevation(Center).GetValueOrDefault();
			}

			foreach (var point in GridPoints)
			{
				var elevations = GetElevations(point, offsetFrom);
				if (elevations.Any())
				{
					// Location stays in grid coordinates; only the first, offset value is used for
					// the label and Value.
					yield return new PointLabel
					{
						Label = Utility.FormatDistance(elevations[0], DisplayDecimalPlaces, DisplayUnits),
						Location = point,
						Value = elevations[0],
						ValueIsLocked = true
					};
				}
			}
		}

		public IEnumerable<string> GetCsvString(CsvExportMode csvExportMode, ProjectionInfo pi, char delimiter = ',', bool includeHeaders = true,
			bool useCultureInvariantNumbers = false)
		{
			ProjectionInfo destProj = null;
			if (csvExportMode == CsvExportMode.NamedCoordinateSystem)
				//export as centimeters
				destProj = GetUTMProjectionInfo(UtmZone, UtmNs);

			foreach (var point in GridPoints)
			{
				// Uses raw values with no offset.
				IEnumerable<double> elevations = GetElevations(point, 0);
				var x = point.X;
				var y = point.Y;
				if (!elevations.Any())
					continue;

				switch (csvExportMode)
				{
					// UTM mode writes the grid coordinates unchanged.
					case CsvExportMode.Utm:
						break;
					case CsvExportMode.LatLon:
						// y receives latitude and x longitude, so rows start with longitude.
						CoordsConvert.IUTM2LatLon(point.Y, point.X, UtmZone, UtmNs, ref y, ref x);
						break;
					case CsvExportMode.NamedCoordinateSystem:
						// Each elevation becomes its own point at the same location, so every
						// value is reprojected. x and y are taken from the first result and each
						// value's Z is carried over.
						var list = elevations.Select(e => new XYZPoint(point.X, point.Y, e)).ToList();
						list = DotSpatialHelpers.DotSpatialReprojectHelpers.Reproject(list, destProj, pi);
						x = list[0].X;
						y = list[0].Y;
						elevations = list.Select(pt => pt.Z);
						break;
					default:
						throw new NotSupportedException($"Sorry! We don't support this here: {csvExportMode}");
				}

				// A row is x, y, then every elevation, for example "500000,4649776,105.2". Without
				// the invariant flag, numbers are formatted with the current culture.
				yield return string.Join(delimiter.ToString(), new[] {x, y}.Concat(elevations)
					.Select(v => useCultureInvariantNumbers ? v.ToString(System.Globalization.CultureInfo.InvariantCulture) : v.ToString()));
			}
		}

		public Drawing GetDrawing()
		{
			var drawingGroup = new DrawingGroup();

			var editor = Editor as OverlayEditor;
			// Without an OverlayEditor, one map unit stands in for a pixel, so the dots are 5
			// units wide.
			var pixelWidth = editor != null ? editor.GetPixelWidth() : 1;
			var nHCellsOneSide = 0;
			var nVCellsOneSide = 0;
			if (CellSize > 0)
			{
				nHCellsOneSide = (int) Math.Floor(AreaWidth / 2 / CellSize);
				nVCellsOneSide = (int) Math.Floor(AreaLength / 2 / CellSize);
			}

			var offsetFrom = 0.0;
			if (ElevationsValueMode == ElevationsGridValueMode.OffsetFromMeanElevation)
			{
				offsetFrom = GetElevationsMean();
			}
			else if (ElevationsValueMode == ElevationsGridValueMode.OffsetFromCenterElevation)
			{
				offsetFrom = GetElevation(Center).GetValueOrDefault();
			}

			var pointSize = 5 * pixelWidth;

			var hLineStart = HCenterLineStart;
			var hLineEnd = HCenterLineEnd;

			var angle = 90 - Angle;

			var nHCells = 1 + 2 * (int) Math.Floor(AreaWidth / 2 / CellSize);
			var nVCells = 1 + 2 * (int) Math.Floor(AreaLength / 2 / CellSize);

			var blueFill = new SolidColorBrush(Colors.Blue);
			var redFill = new SolidColorBrush(Colors.Red);

			// Here curOffset steps across the width and curVOffset along the length, the reverse
			// of the names used in GridPoints.
			var curOffset = -nHCellsOneSide * CellSize;
			for (var i = 0; i < nHCells; i++)
			{
				Utility.OffsetLine(hLineStart, hLineEnd, curOffset, angle + 90, out var ll, out var ul);
				var center = Utility.GetCenter(ll, ul);
				var curVOffset = -nVCellsOneSide * CellSize;
				for (var j = 0; j < nVCells; j++)
				{
					var ptGrid = Utility.OffsetPoint(center, curVOffset, angle);

					var elevations = GetElevations(ptGrid, offsetFrom);
					if (elevations != null && elevations.Count > 0)
					{
						var pointGeo = new EllipseGeometry(new Rect(ptGrid.X - pointSize / 2, ptGrid.Y - pointSize / 2, pointSize, pointSize));
						var posDrawing = new GeometryDrawing {Geometry = pointGeo};
						// Colour follows the first offset value; zero counts as positive.
						posDrawing.Brush = elevations[0] >= 0 ? blueFill : redFill;
						posDrawing.Freeze();
						// Dots are inserted at the front and text is appended, so every label
						// draws on top of every dot.
						drawingGroup.Children.Insert(0, posDrawing);

						var textPt = ptGrid;
						// One line per layer. The vertical offset argument grows with the line
						// count: one value gives 0.5 and three values give 2.5.
						var textGeo = LineOverlay.CreateTextGeometry(FormatElevations(elevations, "\n", out var linesCount), textPt, TextSize, 0, pixelWidth, .5 + linesCount - 1, 0);
						var textDrawing = new GeometryDrawing {Geometry = textGeo};
						textDrawing.Brush = Brushes.Black;
						textDrawing.Freeze();
						drawingGroup.Children.Add(textDrawing);
					}

					curVOffset += CellSize;
				}

				curOffset += CellSize;
			}

			// Freezing makes the WPF drawing immutable, so it can be cached and used from other
			// threads.
			drawingGroup.Freeze();
			return drawingGroup;
		}

		public override string TypeAndName
		{
			get
			{
				// The display name is shown in quotes when set; otherwise only the type name is
				// returned.
				if (!string.IsNullOrEmpty(DisplayName))
					return $"Elevations grid \"{DisplayName}\"";
				return "Elevations grid";
			}
		}
	}
}
